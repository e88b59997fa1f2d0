using System;
using System.Linq;
using Host;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using UnityEngine;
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
            // The powers' monuments placed near the player and their random encounters (with their pins) would stand in other parts' tests.
            foreach (string name in new[] { "Monument.MonolithPlacer", "Orsted.OrstedEncounters", "Kernel.PowerEncounters", "Badigadi.BadigadiEncounters" })
                foreach (UnityEngine.Object placer in UnityEngine.Object.FindObjectsOfType(Type.GetType("PRIRONOR.SevenPowers." + name + ", MT"))) ((Behaviour)placer).enabled = false;
            // Wild creatures would walk into other parts' tests: the world's spawn system is off (README: the stand-in world).
            foreach (SpawnSystem spawns in UnityEngine.Object.FindObjectsOfType<SpawnSystem>()) spawns.enabled = false;
            // Monsters armed with the player's weapons would kill the low-health player of other parts' tests: the player's
            // animation controller, which the armory takes over to arm them, is gone (MonstersTests' Armed gives it back).
            ZNetScene.instance.GetPrefab("Player").GetComponentInChildren<UnityEngine.Animator>(true).runtimeAnimatorController = null;
            foreach (PRIRONOR.SevenPowers.Monument.PowersMonument monument in PRIRONOR.SevenPowers.Monument.PowersMonument.Loaded.ToArray()) ZNetScene.instance.Destroy(monument.gameObject);
        }

        /// <summary>Puts the shared world back as it started, as far as tests disturb it: no focus window open, the
        /// small map, no pause menu, nothing lying on the ground, the player at Home alive and whole with full stamina, the mouse at zero, no key held, no dev commands.</summary>
        public void Reset()
        {
            for (int i = 0; i < 5 && MTFoundationPlugin.TryGetFocus(out IFocusService focus) && focus.HasFocus; i++) Run("key Escape");
            if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Menu.instance?.Hide();
            Player me = Player.m_localPlayer;
            foreach (Character other in Character.GetAllCharacters().ToArray())
                if (other != me) ZNetScene.instance.Destroy(other.gameObject);
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) ZNetScene.instance.Destroy(drop.gameObject);
            me.transform.position = Home;
            me.GetComponent<Rigidbody>().velocity = Vector3.zero;
            me.SetMoveDir(Vector3.zero);
            me.SetSleeping(false);
            if (me.IsDead()) me.OnSpawned(false);
            me.SetHealth(me.GetMaxHealth());
            me.GetFoods().Clear();
            me.AddStamina(me.GetMaxStamina());
            UnityEngine.Input.mousePosition = Vector3.zero;
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) UnityEngine.Input.Release(key);
            Terminal.m_cheat = false;
            Run("wait 0.02");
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
