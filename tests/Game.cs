using RoR2;
using RoR2.ContentManagement;
using SnowLeopardEngineer.Example;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The plug-in's state is static: one start a run, and the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnowLeopardEngineer.Tests
{
    /// <summary>The example's start, run once, with what the plug-in logged while it loaded.</summary>
    internal static class Game
    {
        private static string log;

        public static string Log
        {
            get
            {
                Start();
                return log;
            }
        }

        public static void Start()
        {
            if (log != null)
                return;
            TextWriter console = Console.Out;
            var capture = new StringWriter();
            Console.SetOut(capture);
            try
            {
                Host.Load();
            }
            finally
            {
                Console.SetOut(console);
                log = capture.ToString();
            }
        }

        /// <summary>The plug-in's blue copy of a stock effect, from its content pack.</summary>
        public static GameObject Blue(string stockName) => ContentManager.loadedContentPacks.SelectMany(p => p.effectDefs)
            .Select(d => d.prefab).Single(p => p.name == stockName + "SnowLeopard");

        public static float Hue(Color color) => Host.Hue(color);

        public static Material Material(GameObject effect) => effect.GetComponentsInChildren<Renderer>(true)[0].sharedMaterial;
    }

    /// <summary>Makes whatever spawns its object throw, to stand for a failing original state.</summary>
    public class ThrowOnSpawn : MonoBehaviour
    {
        private void Awake() => throw new InvalidOperationException("spawn failed");
    }
}
