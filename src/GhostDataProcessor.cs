/*
 * Converts ghost recordings between GhostData and a JSON object holding a Metadata block and a
 * Data string. Writing, GetJSON runs PackData, which moves each position into a drive-zone box's
 * local space and squeezes position and Euler rotation into shorts, then copies each struct's raw
 * bytes into one array, gzips it and stores it as base64 beside the metadata. ParseJSON reverses
 * each step: base64, gunzip, split the bytes into structs of the marshalled size, rebuild the
 * drive-zone matrix from metadata and let UnpackData scale values back. GetGhost wraps a text
 * asset's JSON in a HighscoreItem without parsing it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using Unity.IO.Compression;

public static class GhostDataProcessor
{
    public static GhostData ParseJSON(JObject ghostData)
    {
        string base64 = ghostData.GetValue<string>("Data");
        var gZipBuffer = Convert.FromBase64String(base64);
        gZipBuffer = Decompress(gZipBuffer);
        // The marshalled struct size must match the one GetJSON wrote with; integer division drops
        // trailing bytes short of a full sample, e.g. 1000 bytes with a 24-byte sample give 41
        // samples.
        int sample_size = Marshal.SizeOf(typeof(SerializableGhostDataSample));
        SerializableGhostDataSample[] sampleData = new SerializableGhostDataSample[gZipBuffer.Length / sample_size];
        for (int i = 0; i < sampleData.Length; i++)
        {
            // Each sample passes through its own unmanaged buffer: bytes copied in, struct read
            // out, buffer freed.
            IntPtr ptr = Marshal.AllocHGlobal(sample_size);
            Marshal.Copy(gZipBuffer, i * sample_size, ptr, sample_size);
            sampleData[i] = (SerializableGhostDataSample)Marshal.PtrToStructure(ptr, typeof(SerializableGhostDataSample));
            Marshal.FreeHGlobal(ptr);
        }
        var metaData = ghostData.GetValue<JObject>("Metadata");
        var laptimesList = new List<float>();

        foreach (var laptime in metaData.GetValue<JArray>("LapTimes"))
        {
            laptimesList.Add(laptime.ToObject<float>());
        }

        var driveZone = Matrix4x4.identity;
        var driveZoneData = metaData.GetValue<JObject>("DriveZone");
        // Position and scale arrays are concatenated into one list: the first three floats are
        // position, the next three scale, so each array needs at least three values.
        var driveZoneList = new List<float>();
        foreach (var item in driveZoneData.GetValue<JArray>("Pos").Values<float>())
        {
            driveZoneList.Add(item);
        }
        foreach (var item in driveZoneData.GetValue<JArray>("Scale").Values<float>())
        {
            driveZoneList.Add(item);
        }
        var pos = new Vector3(driveZoneList[0], driveZoneList[1], driveZoneList[2]);
        var scale = new Vector3(driveZoneList[3], driveZoneList[4], driveZoneList[5]);
        // The matrix turns packed local coordinates back into world space: with position (10,0,0)
        // and scale (50,1,1), a stored x of 1 lands at x = 60.
        driveZone.SetTRS(pos, Quaternion.identity, scale);


        return new GhostData()
        {
            data = UnpackData(sampleData, driveZone),
            trackName = metaData.GetValue<string>("TrackName"),
            totalTime = (float)metaData.GetValue<double>("Time"),
            lapTimes = laptimesList.ToArray(),
            timestep = (float)metaData.GetValue<double>("TimeStep"),
            frameInterval = metaData.GetValue<int>("FrameInterval"),
            characterJson = metaData.GetValue<JObject>("CHARACTER"),
            kartJson = metaData.GetValue<JObject>("KART")
        };
    }

    public static HighscoreItem GetGhost(TextAsset ghostAsset)
    {
        string json = ghostAsset.text;

        return new HighscoreItem
        {
            Metadata = json
        };
    }

    public static JObject GetJSON(GhostData ghostData)
    {
        SerializableGhostDataSample[] packedData = PackData(ghostData);
        int sample_size = Marshal.SizeOf(typeof(SerializableGhostDataSample));
        byte[] sampleBytes = new byte[packedData.Length * sample_size];
        Debug.Log(sampleBytes.Length);

        for (int i = 0; i < packedData.Length; i++)
        {

            IntPtr ptr = Marshal.AllocHGlobal(sample_size);
            Marshal.StructureToPtr(packedData[i], ptr, true);
            Marshal.Copy(ptr, sampleBytes, i * sample_size, sample_size);
            Marshal.FreeHGlobal(ptr);

        }

        sampleBytes = Compress(sampleBytes);

        var base64 = Convert.ToBase64String(sampleBytes);
        var finalJson = new JObject();
        JObject meta = new JObject();
        JObject driveZone = new JObject();

        // Stored as two three-float arrays, in the order ParseJSON reads them back.
        driveZone["Pos"] = JToken.FromObject(new float[] { ghostData.drivezonePos.x, ghostData.drivezonePos.y, ghostData.drivezonePos.z }); ;
        driveZone["Scale"] = JToken.FromObject(new float[] { ghostData.drivezoneScale.x, ghostData.drivezoneScale.y, ghostData.drivezoneScale.z }); ;

        meta["TrackName"] = ghostData.trackName;
        meta["Time"] = ghostData.totalTime;
        meta["LapTimes"] = JToken.FromObject(ghostData.lapTimes);
        meta["TimeStep"] = ghostData.timestep;
        meta["FrameInterval"] = ghostData.frameInterval;
        meta["DriveZone"] = driveZone;
        meta["KART"] = ghostData.kartJson;
        meta["CHARACTER"] = ghostData.characterJson;

        finalJson["Metadata"] = meta;
        finalJson["Data"] = base64;

        return finalJson;
    }

    private static SerializableGhostDataSample[] PackData(GhostData ghostData)
    {
        SerializableGhostDataSample[] packedData = new SerializableGhostDataSample[ghostData.data.Count];

        var driveZone = Matrix4x4.identity;
        // The same translate-and-scale box that ParseJSON rebuilds from the metadata.
        driveZone.SetTRS(ghostData.drivezonePos, Quaternion.identity, ghostData.drivezoneScale);

        for (int i = 0; i < ghostData.data.Count; i++)
        {
            // Only local coordinates from -1 to 1 fit the short range; inside it, 0.5 becomes
            // 16383.
            var pos = driveZone.inverse.MultiplyPoint(ghostData.data[i].position);
            packedData[i].posX = FloatToShort(pos.x);
            packedData[i].posY = FloatToShort(pos.y);
            packedData[i].posZ = FloatToShort(pos.z);

            // eulerAngles come in 0..360 and are mapped to -1..1; for example 90 degrees becomes
            // -0.5, is stored as -16384, and decodes back to 90.
            Vector3 rotEuler = ghostData.data[i].rotation.eulerAngles;
            packedData[i].rotX = FloatToShort(NormalizeEuler(rotEuler.x));
            packedData[i].rotY = FloatToShort(NormalizeEuler(rotEuler.y));
            packedData[i].rotZ = FloatToShort(NormalizeEuler(rotEuler.z));

            packedData[i].IsItemBoostOn = ghostData.data[i].isItemBoostOn;
            packedData[i].IsPadBoostOn = ghostData.data[i].isPadBoostOn;
            packedData[i].IsDriftBoostOn = ghostData.data[i].isDriftBoostOn;
            packedData[i].IsLandingBoostOn = ghostData.data[i].isLandingBoostOn;
            packedData[i].IsDrifting = ghostData.data[i].isDrifting;
            packedData[i].BoostStage = ghostData.data[i].boostStage;
            packedData[i].SparkStage = ghostData.data[i].sparkStage;
            // The input value is stored as its integer value.
            packedData[i].Input = (int)ghostData.data[i].input;
        }

        return packedData;
    }

    private static List<GhostDataSample> UnpackData(SerializableGhostDataSample[] data, Matrix4x4 driveZone)
    {
        List<GhostDataSample> finalData = new List<GhostDataSample>(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            var sample = new GhostDataSample
            {
                position = driveZone.MultiplyPoint(new Vector3(ShortToFloat(data[i].posX), ShortToFloat(data[i].posY), ShortToFloat(data[i].posZ))),
                rotation = Quaternion.Euler(BackToEuler(ShortToFloat(data[i].rotX)), BackToEuler(ShortToFloat(data[i].rotY)), BackToEuler(ShortToFloat(data[i].rotZ))),
                isDriftBoostOn = data[i].IsDriftBoostOn,
                isPadBoostOn = data[i].IsPadBoostOn,
                isItemBoostOn = data[i].IsItemBoostOn,
                isLandingBoostOn = data[i].IsLandingBoostOn,
                isDrifting = data[i].IsDrifting,
                boostStage = data[i].BoostStage,
                sparkStage = data[i].SparkStage,
                input = data[i].Input
            };

            finalData.Add(sample);
        }

        return finalData;
    }

    private static byte[] Compress(byte[] raw)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            // leaveOpen keeps the memory stream usable after the gzip stream is disposed;
            // disposing it first flushes the final block, which is why ToArray runs after this
            // block closes.
            using (GZipStream gzip = new GZipStream(memory, CompressionMode.Compress, true))
            {
                gzip.Write(raw, 0, raw.Length);
            }
            return memory.ToArray();
        }
    }

    private static byte[] Decompress(byte[] gzip)
    {
        using (GZipStream stream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
        {
            const int size = 4096;
            byte[] buffer = new byte[size];
            using (MemoryStream memory = new MemoryStream())
            {
                int count = 0;
                do
                {
                    // Reads 4096-byte chunks until Read returns 0, appending only the bytes
                    // actually read.
                    count = stream.Read(buffer, 0, size);
                    if (count > 0)
                    {
                        memory.Write(buffer, 0, count);
                    }
                }
                while (count > 0);
                return memory.ToArray();
            }
        }
    }

    private static float ShortToFloat(short s)
    {
        if (s >= 0)
        {
            return s / (float)short.MaxValue;
        }
        // Negative values divide by MinValue so both ends reach exactly ±1: 32767 gives 1 and
        // -32768 gives -1.
        return -s / (float)short.MinValue;
    }

    private static short FloatToShort(float f)
    {
        if (f >= 0)
        {
            return (short)(f * short.MaxValue);
        }
        // Mirrors ShortToFloat: 1 gives 32767, -1 gives -32768, and the cast truncates toward
        // zero, so 0.00001 gives 0.
        return (short)(-f * short.MinValue);
    }

    private static float NormalizeEuler(float axis)
    {
        // Maps 0..360 to -1..1: 0 gives -1, 180 gives 0, 360 gives 1.
        return (axis - 180) / 180;
    }

    private static float BackToEuler(float normalizedAxis)
    {
        return normalizedAxis * 180 + 180;
    }
}
