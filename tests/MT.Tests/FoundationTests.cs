using System.Linq;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Focus;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    [Collection("host")]
    public sealed class FoundationTests
    {
        private readonly HostFixture _host;
        public FoundationTests(HostFixture host) { _host = host; }

        private sealed class Window : IModWindow
        {
            public FocusCloseReason? Closed;
            public void Close(FocusCloseReason reason) => Closed = reason;
        }

        [Fact]
        public void EscapeClosesOnlyTheTopWindowAndKeepsTheMenuShut()
        {
            Assert.True(MTFoundationPlugin.TryGetFocus(out IFocusService focus));
            var bottom = new Window();
            var top = new Window();
            using (focus.Acquire(bottom))
            using (focus.Acquire(top))
            {
                Assert.True(focus.HasFocus);
                _host.Run("key Escape");
                Assert.Equal(FocusCloseReason.Escape, top.Closed);
                Assert.Null(bottom.Closed);
                Assert.False(Menu.IsVisible());
            }
            Assert.False(focus.HasFocus);
        }

        [Fact]
        public void CalendarCountsDaysFromNetworkTime()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldCalendar(out var calendar));
            long length = EnvMan.instance.m_dayLengthSec;
            EnvMan.instance.m_dayLengthSec = 1;
            long before = calendar.CurrentDate.Day;
            _host.Host.Wait(1.01f);
            Assert.Equal(before + 1, calendar.CurrentDate.Day);
            EnvMan.instance.m_dayLengthSec = length;
            Assert.Equal(20, calendar.GetDate(25).DaysPerSeason);
            Assert.Equal(6, calendar.GetDate(25).DayOfSeason);
        }

        [Fact]
        public void WorldRecordRunsAnOperationOnTheServerAndStoresItsValue()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldRecord(out var record));
            _host.Host.Wait(4f);
            Assert.True(record.IsReady);
            using (record.RegisterOperation("test.set", (sender, data, writer) => writer.Write("test.value", data)))
            {
                Assert.True(record.Request("test.set", "42"));
                _host.Host.Frames(2);
                Assert.Equal("42", record.Read("test.value"));
            }
        }

        [Fact]
        public void PersonalDefenseStageSoftensAHit()
        {
            Character skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Vector3.forward * 3f, Quaternion.identity).GetComponent<Character>();
            float full = skeleton.GetHealth();
            using (IncomingHitDefense.RegisterPersonal(100, (target, hit) => { if (target == skeleton) hit.m_damage.m_slash *= 0.5f; }))
            {
                var hit = new HitData { m_point = skeleton.transform.position };
                hit.m_damage.m_slash = 10f;
                skeleton.Damage(hit);
                _host.Host.Frames(1);
            }
            Assert.Equal(full - 5f, skeleton.GetHealth(), 2);
            ZNetScene.instance.Destroy(skeleton.gameObject);
        }
    }
}
