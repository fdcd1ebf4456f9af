using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plugin and the stand-in engine hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceCompression.Tests
{
    /// <summary>
    /// Gives each test its own working directory, so its config file starts empty, and destroys
    /// whatever the test left in the stand-in engine, the loader's object and its patches included.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected HostTest()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("voicecompression").FullName);
        }

        public void Dispose()
        {
            foreach (Transform transform in UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (transform.parent is null) UnityEngine.Object.Destroy(transform.gameObject);
            }
            PlayerLoop.RunFrame();
        }
    }
}
