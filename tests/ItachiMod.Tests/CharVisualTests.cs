using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ItachiMod.Tests
{
    [Collection(GameCollection.Name)]
    public class CharVisualTests
    {
        // The strike jobs (slash timing, hit pauses, kick aim) rest on the rig showing the frame
        // Gesture.Frame names at every moment, hit-frame easing included.
        [Fact]
        public void GesturePoseFollowsGestureFrame()
        {
            PackTests.LoadShippedMedia();
            var v = CharVisual.Build(new GameObject("model"), true);
            var hand = v.Bone("r hand");
            var path = new List<string>();
            for (var t = hand; t != v.Presentation; t = t.parent) path.Insert(0, t.name);
            // a test clip whose hand x equals the clip time, so the pose reads back the frame shown
            var clip = new AnimationClip { legacy = true, wrapMode = WrapMode.ClampForever };
            clip.SetCurve(string.Join("/", path), typeof(Transform), "localPosition.x", new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(2f, 2f, 1f, 1f)));
            v.Anim.AddClip(clip, "probe");

            var g = new Gesture { clip = "probe", startF = 0f, hitF = 18f, endF = 24f, hitFrac = 0.3f, playSeconds = 0.6f, duration = 1f, fadeIn = 0f };
            v.PlayGesture(g);
            for (int i = 0; i < 4; i++)
            {
                Time.Step(0.1f);
                Assert.Equal(g.Frame / 30f, hand.localPosition.x, 3);
            }
        }
    }
}
