using System.IO;
using UnityEngine;
using VTuber.App;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootWritesSettingsAndLoadsTheFirstAvatar()
        {
            using var t = new TestApp(boot: false);
            var avatar = TestAvatar.Write(Path.Combine(t.DataFolder("avatars"), "Mika.vtav"));
            t.Boot();
            Loaded(t);
            var head = t.App.loader.Animator.GetBoneTransform(HumanBodyBones.Head);
            Assert.Equal("Head", head.name);
            TestApp.Frames(5);
            var saved = Settings.Load();
            Assert.Equal(avatar, saved.avatarPath);
        }
    }
}
