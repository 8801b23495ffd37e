/*
 * Wraps UnityWebRequest in a request object that runs as a coroutine, with optional retries and
 * response decoding that handles gzip on first read. HttpHelper builds the request: GET without a
 * body, POST with one, a 10-second timeout and gzip accepted. It then starts HttpRequest.Run as a
 * coroutine on itself. Run waits for the send and treats anything but a 200 as an error. It then
 * either starts a retry with a newly built request or calls the callback once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public class HttpRequest
{
  public UnityWebRequest Request { get; private set; }

  public Action<HttpRequest> Callback { get; private set; }

  public HttpRequestState State { get; private set; }
  /// <summary>
  /// Holds the body bytes, unpacked if needed; filled on the first read of Response and reused
  /// after that.
  /// </summary>
  private byte[] decompressed;

  public string Response
  {
    get
    {
      if (decompressed == null)
      {
        // Gzip is only undone when the server declares it in content-encoding; HttpHelper always
        // asks for gzip.
        if (Request.GetResponseHeader("content-encoding") == "gzip")
        {
          decompressed = NetUtils.Decompress(Request.downloadHandler.data);
        }
        else
        {
          decompressed = Request.downloadHandler.data;
        }
      }

      return decompressed.ToString(System.Text.Encoding.UTF8);
    }
  }

  public Newtonsoft.Json.Linq.JToken ResponseJsonToken
  {
    // Parses the body again on every access; an empty body gives null instead of throwing.
    get
    {
      if (!String.IsNullOrEmpty(Response))
      {
        return Newtonsoft.Json.Linq.JToken.Parse(Response);
      }

      return null;
    }
  }

  public Newtonsoft.Json.Linq.JObject ResponseJsonObject
  {
    // Direct cast: throws InvalidCastException when the response is an array or a single value.
    get { return (Newtonsoft.Json.Linq.JObject) ResponseJsonToken; }
  }

  public Newtonsoft.Json.Linq.JArray ResponseJsonArray
  {
    get { return (Newtonsoft.Json.Linq.JArray) ResponseJsonToken; }
  }

  public bool IsError
  {
    get { return State == HttpRequestState.ERROR; }
  }

  public bool IsSuccess
  {
    get { return State == HttpRequestState.SUCCESS; }
  }

  /// <summary>
  /// Number of extra attempts after a failure. It is zero by default, so calls from
  /// HttpHelper.Request never retry unless a caller raises it.
  /// </summary>
  public int RetryCount;
  public int RunCount { get; private set; }

  public int RetryWaitSeconds = 2;
  /// <summary>
  /// Builds a new UnityWebRequest for a retry, because a request that has been sent cannot be sent
  /// again.
  /// </summary>
  public Func<UnityWebRequest> Renew;

  public HttpRequest(UnityWebRequest req, Action<HttpRequest> callback)
  {
    Request = req;
    Callback = callback;
    State = HttpRequestState.INIT;
  }

  public IEnumerator Run()
  {
    RunCount++;
    State = HttpRequestState.STARTED;

      Debug.Log(Request.method + " " + Request.url + "\nRun count: " + RunCount);
    yield return Request.SendWebRequest();

    // Any status other than 200, including other 2xx codes, counts as an error.
    if (Request.isNetworkError || !Request.isDone || Request.responseCode != 200)
    {
      var error = String.IsNullOrEmpty(Request.error) ? Request.downloadHandler.text : Request.error;
      Debug.LogError("HTTP " + Request.responseCode + ": " + error + " -> " + Request.url);
      State = HttpRequestState.ERROR;
    }
    else
    {
      State = HttpRequestState.SUCCESS;
    }

    // The callback fires only for the final outcome. A retry starts Run as a new coroutine, and
    // this one ends.
    if (IsError && RetryCount > 0)
    {
        Debug.Log("Waiting " + RetryWaitSeconds + " seconds before trying again...");
      yield return new WaitForSeconds(RetryWaitSeconds);
      RetryCount--;
      Request = Renew();
      MonoSingleton<HttpHelper>.Instance.StartRequest(this);
    }
    else
    {
      Callback.Invoke(this);
    }
  }
}

public class HttpHelper : MonoSingleton<HttpHelper>
{
  /// <summary>
  /// Seconds, applied to every web request.
  /// </summary>
  private const int timeout = 10;

  public HttpRequest CreateWebRequest(string url,
    Action<HttpRequest> callback,
    string body = null,
    Dictionary<string, string> headers = null,
    string postContentType = "application/json")
  {
    var webRequest = new UnityWebRequest(url);
    webRequest.timeout = timeout;
    webRequest.downloadHandler = new DownloadHandlerBuffer();
    // Even an empty string body makes the request a POST.
    if (body != null)
    {
      webRequest.method = "POST";
      webRequest.uploadHandler = new UploadHandlerRaw(body.ToBytes());
      webRequest.uploadHandler.contentType = postContentType;
    }
    else
    {
      webRequest.method = "GET";
    }

    if (headers != null)
    {
      foreach (var header in headers)
      {
        webRequest.SetRequestHeader(header.Key, header.Value);
      }
    }

    webRequest.SetRequestHeader("accept-encoding", "gzip");

    // Renew keeps the original arguments, so a retry repeats exactly the same call.
    return new HttpRequest(webRequest, callback) { Renew = () => CreateWebRequest(url, callback, body, headers, postContentType).Request };
  }

  public void Request(string url,
    Action<HttpRequest> callback,
    string body = null,
    Dictionary<string, string> headers = null,
    string postContentType = "application/json")
  {
    StartRequest(CreateWebRequest(url, callback, body, headers, postContentType));
  }

  public void StartRequest(HttpRequest req)
  {
    // Runs on this component, so requests stop if its GameObject is deactivated or destroyed.
    StartCoroutine(req.Run());
  }
}
