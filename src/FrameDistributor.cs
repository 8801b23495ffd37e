/*
 * Runs registered callbacks on every Nth fixed step, frame or late frame instead of every one,
 * staggering them so callbacks with the same interval fall on different frames. Each Add call
 * wraps the action in a DistributedMethod that takes the next value of a static counter as its
 * phase. The Unity loop methods then pass a frame number to every wrapper, which fires when frame
 * plus phase is a multiple of its interval. Remove calls unsubscribe the action from every wrapper
 * in a list but keep the wrappers, which only Clear drops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FrameDistributor : MonoSingleton<FrameDistributor>
{
    /// <summary>
    /// Static and only ever incremented, so phases keep rising across all three lists and every
    /// instance.
    /// </summary>
    static int updateDistCounter;

    /// <summary>
    /// Counts Update calls; LateUpdate reuses it, so late callbacks see the same frame number as
    /// that frame's Update.
    /// </summary>
    static int updateFrameCount;

    List<DistributedMethod> fixedMethods = new List<DistributedMethod>();
    List<DistributedMethod> updateMethods = new List<DistributedMethod>();
    List<DistributedMethod> lateUpdateMethods = new List<DistributedMethod>();

    public class DistributedMethod
    {
        public int updateInterval = 2;
        int updateDistribution;

        public event Action methodCall;

        public void Init(int updateInterval)
        {
            this.updateInterval = updateInterval;
            this.updateDistribution = updateDistCounter++;
        }

        public void Update(int frameNumber)
        {
            // The interval must be positive. Example: interval 3 and phase 4 fire on frames 2, 5,
            // 8, because 2+4, 5+4 and 8+4 are multiples of 3.
            if ((frameNumber + updateDistribution) % updateInterval == 0 && methodCall != null)
                methodCall();
        }
    }

    public override bool DontDestroy() { return false; }

    public void AddFixedMethod(Action methodCall, int updateInterval)
    {
        DistributedMethod distributedMethod = new DistributedMethod();
        distributedMethod.methodCall += methodCall;

        distributedMethod.Init(updateInterval);
        fixedMethods.Add(distributedMethod);
    }

    public void RemoveFixedMethod(Action method)
    {
        // The wrapper stays in the list with an empty event, so it is still visited each step but
        // the null check skips the call.
        for (int i = 0; i < fixedMethods.Count; i++)
            fixedMethods[i].methodCall -= method;
    }


    public void AddUpdateMethod(Action methodCall, int updateInterval)
    {
        DistributedMethod distributedMethod = new DistributedMethod();
        distributedMethod.methodCall += methodCall;

        distributedMethod.Init(updateInterval);
        updateMethods.Add(distributedMethod);
    }

    public void RemoveUpdateMethod(Action method)
    {
        for (int i = 0; i < updateMethods.Count; i++)
            updateMethods[i].methodCall -= method;
    }



    public void AddLateUpdateMethod(Action methodCall, int updateInterval)
    {
        DistributedMethod distributedMethod = new DistributedMethod();
        distributedMethod.Init(updateInterval);
        distributedMethod.methodCall += methodCall;
        lateUpdateMethods.Add(distributedMethod);
    }

    public void RemoveLateUpdateMethod(Action method)
    {
        for (int i = 0; i < lateUpdateMethods.Count; i++)
            lateUpdateMethods[i].methodCall -= method;
    }

    void Start()
    {

    }

    void FixedUpdate()
    {
        // Uses Time.frameCount, so several fixed steps within one rendered frame see the same
        // number and either all fire or none do.
        for (int i = 0; i < fixedMethods.Count; i++)
            fixedMethods[i].Update(Time.frameCount);
    }

    public static int GetFrameNumber()
    {
        return updateFrameCount;
    }

    void Update()
    {
        updateFrameCount++;
        for (int i = 0; i < updateMethods.Count; i++)
            updateMethods[i].Update(updateFrameCount);
    }

    void LateUpdate()
    {
        for (int i = 0; i < lateUpdateMethods.Count; i++)
            lateUpdateMethods[i].Update(updateFrameCount);
    }

    public void Clear()
    {
        fixedMethods.Clear();
        updateMethods.Clear();
        lateUpdateMethods.Clear();
    }
}
