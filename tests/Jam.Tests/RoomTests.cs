using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;
using Jam.Duel;
using UnityEngine;
using Xunit;

namespace Jam.Tests
{
    /// <summary>The room (candle, camera, shadow, sounds, particles), read from the built objects.</summary>
    public class RoomTests
    {
        static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        static AudioSource[] Sources(string name) =>
            UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.name.StartsWith(name)).ToArray();

        static AudioSource Loop(string name) => Sources(name + "Loop")[0];

        static int Emitted(string system) => Find<Fx.FxManager>().GetComponentsInChildren<ParticleSystem>().First(p => p.name == system).emittedTotal;

        static float Prop(Renderer r, string name)
        {
            var b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b);
            return b.GetFloat(Shader.PropertyToID(name));
        }

        static float Opacity() => Prop(Find<ShadowCreature>().shadowParts[0], "_Opacity");

        [Fact]
        public void APlayedHandStirsTheRoom()
        {
            var g = new Play();
            var candle = Find<CandleFlicker>();
            var wax = Find<CandleBurn>().wax;
            var cam = Find<CameraBreath>().transform;
            var rig = Find<CameraParallax>();
            var shadow = Find<ShadowCreature>();
            g.Do("wait 1");
            Assert.Equal(0f, Opacity());
            g.Begin();
            Assert.Equal(0.97f, Opacity(), 5e-4f);

            // The rig slides to opposite sides as the pointer goes to either end of the hand.
            g.Do("wait 0.1");
            var hand = g.Hand();
            float Side(string name) { g.Do("hover " + name, "wait 1.5"); return rig.transform.position.x; }
            Assert.True(Side("Card " + hand[0]) * Side("Card " + hand[^1]) < 0);

            // At most two cards score under the first 300, so the shadow stays.
            var best = PokerHands.Ranked(hand, 2)[0];
            float wax0 = wax.localScale.y, z0 = shadow.transform.localPosition.z;
            int embers = Emitted("Embers"), smoke = Emitted("Smoke"), plays = Sources("Sfx").Sum(s => s.playCount);
            g.Choose(best.cards);
            g.Do("click playButton");
            var lights = new HashSet<float>();
            float camLow = 1, camHigh = -1, eyeHigh = 0, eyeLow = 9, recoil = z0, breath = 0, shake = 0;
            bool leaned = false, leanedBack = false;
            // At least 6.7 s: longer than the longest wait between blinks.
            for (int f = 0; f < 900 && !(f > 400 && f % 15 == 0 && g.Do().Contains("Выбери до")); f++)
            {
                g.P.Frames(1);
                lights.Add(candle.candleLight.intensity);
                camLow = Math.Min(camLow, cam.localPosition.y);
                camHigh = Math.Max(camHigh, cam.localPosition.y);
                // Roll comes only from a shake.
                shake = Math.Max(shake, (float)Math.Abs(Math.IEEERemainder(cam.localEulerAngles.z, 360)));
                leanedBack |= leaned && rig.lean == 0f;
                leaned |= rig.lean == 1f && Vector3.Distance(rig.transform.position, rig.leanPosition) < 0.08f;
                float eye = Prop(shadow.eyes[0], "_Intensity");
                eyeHigh = Math.Max(eyeHigh, eye);
                eyeLow = Math.Min(eyeLow, eye);
                recoil = Math.Max(recoil, shadow.transform.localPosition.z);
                breath = Math.Max(breath, shadow.body.localScale.y / 0.8f - 1f);
            }
            g.Do("wait 1.5");

            // The candle flickers and burns down by the wax paid.
            Assert.True(lights.Count > 100 && lights.All(i => i > 1f && i < 3f));
            Assert.Equal(0.075f * (8 + 4 * best.cards.Count) / 120f * 0.78f, wax0 - wax.localScale.y, 1e-5f);
            // The camera breathes, leans in to its pose and back, and shakes on the score.
            Assert.InRange(camHigh - camLow, 0.006f, 0.0081f);
            Assert.True(leanedBack);
            Assert.InRange(shake, 0.002f, 1f);
            // The shadow breathes, blinks, flinches back and its eyes flare, then comes closer.
            Assert.True(breath > 0.015f);
            Assert.True(eyeLow < 1f && eyeHigh > 2.6f);
            Assert.True(recoil > z0 + 0.01f);
            Assert.True(shadow.transform.localPosition.z < z0 - 0.005f);
            // Card, tick and gust sounds play from the pool; embers and smoke rise.
            Assert.True(Sources("Sfx").Sum(s => s.playCount) - plays >= 2 * best.cards.Count + best.result.scoring.Count + 1);
            Assert.True(Emitted("Embers") - embers >= 9 * best.result.scoring.Count + 6);
            Assert.True(Emitted("Smoke") - smoke >= 2 * best.cards.Count);
        }

        // Full wax: full flame, silent heart; half: lower flame, heart under its threshold; a quarter: low
        // flame, heart heard. The flame and light ride down with the wax; a played card draws the shadow in.
        [Theory]
        [InlineData(120, 1f, 1f, 0f)]
        [InlineData(60, 0.8625f, 0.61f, 0f)]
        [InlineData(30, 0.65625f, 0.415f, 0.253846f)]
        public void FlameWaxHeartAndShadowFollowTheWax(int wax, float strength, float height, float heart)
        {
            var g = new Play(d => d.startWax = wax, hints: false).Begin();
            var candle = Find<CandleFlicker>();
            var shadow = Find<ShadowCreature>().transform;
            float drop = (1f - height) * 0.075f;
            Assert.Equal(strength, candle.strength, 1e-5f);
            Assert.Equal(0.075f * height, Find<CandleBurn>().wax.localScale.y, 1e-5f);
            Assert.Equal(0.09f - drop, candle.flameRenderer.transform.localPosition.y, 1e-5f);
            Assert.Equal(0.11f - drop, candle.candleLight.transform.localPosition.y, 1e-5f);
            Assert.Equal(heart, Loop("Heartbeat").volume, 5e-4f);
            Assert.Equal(0.9f + 0.45f * heart / 0.55f, Loop("Heartbeat").pitch, 5e-4f);

            g.PlayBest(1);
            g.Do("wait 2");
            float pressure = 1f - (wax - 12) / 120f;
            Assert.Equal(0.85f + 0.01f * pressure, shadow.localPosition.y, 5e-4f);
            Assert.Equal(1.1f - 0.08f * pressure, shadow.localPosition.z, 5e-4f);
            float danger = 1f - (wax - 12) / 120f * 1.4f;
            Assert.Equal(Mathf.Clamp01((danger - 0.35f) / 0.65f) * 0.55f, Loop("Heartbeat").volume, 5e-4f);
        }

        // Banished: the shadow dissolves, its hum fades, the sting ducks the room a little. Lost: the
        // candle goes out, the hum swells, the sting ducks the room deep and the shadow looms.
        [Theory]
        [InlineData(true, "(continueButton)", 0.6f, 0f, 0f)]
        [InlineData(false, "Тьма забрала тебя", 0.15f, 0.9f, 0.97f)]
        public void BanishedOrLostTheRoomAnswers(bool win, string end, float duck, float drone, float opacity)
        {
            // To win, the best of a big hand is played free until it passes 300 (a few plays always do);
            // to lose, one card leaves 8 wax, less than any play.
            var g = new Play(d => { d.handSize = 17; d.maxPlays = 12; if (win) d.playBase = d.perCard = 0; else d.startWax = 20; }, hints: false).Begin();
            for (int k = 0; k < 12 && !g.Shows(end); k++)
            {
                g.Choose(PokerHands.Ranked(g.Hand(), win ? 5 : 1)[0].cards);
                g.Do("click playButton");
                for (int t = 0; t < 80 && !g.Shows(end) && !g.Shows("Выбери до"); t++) g.Do("wait 0.25");
            }
            Assert.True(g.Shows(end));
            g.Do("wait 2");
            Assert.Equal(win, Find<CandleFlicker>().candleLight.intensity > 0f);
            Assert.Equal(0.32f * duck, Loop("Room").volume, 5e-4f);
            Assert.Equal(win ? 0.55f * duck : 0f, Loop("Crackle").volume, 5e-4f);
            Assert.Equal(drone, Loop("Drone").volume, 5e-4f);
            Assert.Contains(Sources("Sfx"), s => s.playCount > 0 && s.clip.name == (win ? "stingWin" : "stingLose"));
            Assert.Equal(opacity, Opacity(), 5e-4f);
            if (!win) Assert.True(Vector3.Distance(new Vector3(0f, 0.9f, 0.65f), Find<ShadowCreature>().transform.localPosition) < 1e-4f);
        }
    }
}
