using System;
using System.Linq;
using Host;
using Xunit;

namespace MT.Tests
{
    /// <summary>One world for every test, started as host/ starts it: the engine, game and loader are process-wide.</summary>
    public sealed class HostFixture
    {
        public StandInHost Host { get; }
        /// <summary>Where the local player stands when the world has started.</summary>
        public UnityEngine.Vector3 Home { get; }

        public HostFixture()
        {
            Host = new StandInHost(null);
            Host.Start();
            Home = Player.m_localPlayer.transform.position;
        }

        /// <summary>Runs typed lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int from = Host.Log.Count;
            foreach (string line in lines) Host.Execute(line);
            return string.Join("\n", Host.Log.Skip(from));
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
