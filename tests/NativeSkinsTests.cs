/*
 * Tests the Mercenary native skin pack, the startup guard that steps its coroutine, and renderer
 * lookup on the game's models. NativeSkinsTests corrupts the copied manifest or an asset through
 * the Session edit hook before the plug-ins load. Each test then boots and asserts the
 * disabled-pack log line and that the body skin array is still the same instance.
 * StartupGuardTests passes StartupGuard.Run two nested iterators that write each step into a
 * shared list, so ordering, deadline, failure and cancellation are all read back from that list.
 * NativeRendererTests checks path matching and which renderers each model yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Valnetix.Mercenary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MercenaryNativeSkins registration: every fault disables the whole pack and leaves both skin
    /// lists as they were.
    /// </summary>
    public class NativeSkinsTests
    {
        /// <summary>
        /// Each row names a fault for Break to apply and the text that must then appear in the
        /// captured console log.
        /// </summary>
        [Theory]
        [InlineData("path", "Invalid asset entry")]
        [InlineData("short hash", "Invalid asset entry")]
        [InlineData("empty file", "Asset size out of bounds: icon.png")]
        [InlineData("uppercase digest", "Asset hash mismatch: last.png")]
        [InlineData("schema", "Invalid Mercenary native manifest")]
        [InlineData("no entries", "Invalid Mercenary native manifest")]
        [InlineData("eight entries", "Invalid Mercenary native manifest")]
        [InlineData("prefix", "Invalid or duplicate skin identity")]
        [InlineData("duplicate ids", "Invalid or duplicate skin identity")]
        [InlineData("id on the body", "Duplicate native pack registration")]
        public void AFaultDisablesThePackAndLeavesBothListsAsTheyWere(string fault, string message)
        {
            // deli: false deletes one copied plug-in folder before loading. boot: false stops the
            // constructor from booting, so the body can be changed before Game.Boot runs below.
            using (var session = new Session(root => Break(Path.Combine(root, "ValnetixMercenary"), fault), deli: false, boot: false))
            {
                // This fault is not written into the manifest. A skin that already carries one of
                // the pack's ids is put on the body before boot, so registration meets that id
                // when it starts.
                if (fault == "id on the body")
                {
                    var skin = ScriptableObject.CreateInstance<SkinDef>();
                    skin.name = "ValnetixMercenaryMantis";
                    // Append builds a new array, so before, captured next, is this modified array
                    // and not the one Session started with.
                    Session.Body.skins = Session.Body.skins.Append(skin).ToArray();
                }
                // Assert.Same below checks identity, not content, so a replacement array with
                // equal items would still fail.
                var before = Session.Body.skins;
                Game.Boot();
                Assert.Contains("MERCENARY_NATIVE_SKINS_DISABLED", session.Log);
                Assert.Contains(message, session.Log);
                Assert.Same(before, Session.Body.skins);
                // Display may be null when no display model exists; the coalescing turns that into
                // an empty list so both cases pass.
                Assert.Empty(Session.Display?.skins ?? new SkinDef[0]);
            }
        }

        [Fact]
        public void TheDeadlineDisablesThePackBeforeAnythingIsCommitted()
        {
            string manifest = null;
            // The lambda runs inside the Session constructor, so manifest is assigned before the
            // line below uses it. The rename hides the manifest while the constructor loads and
            // boots, and moving it back makes it present for the direct call.
            using (var session = new Session(root => File.Move(manifest = Path.Combine(root, "ValnetixMercenary", "mercenary-native-assets.json"), manifest + ".off"), deli: false))
            {
                File.Move(manifest + ".off", manifest);
                var before = Session.Body.skins;
                // A null target invokes the static method; the result is cast so the coroutine can
                // be stepped by hand instead of by the engine.
                var run = (IEnumerator)Session.Call(typeof(MercenaryNativeSkins), "InitializeSkins", null);
                // The first step must yield, so the coroutine is waiting rather than finished at
                // once.
                Assert.True(run.MoveNext());
                // Advances 61 * 60 = 3660 frames before resuming; the test expects that span to
                // pass the deadline, so the next step ends the run and logs a TimeoutException.
                Engine.Frames(61 * 60);
                Assert.False(run.MoveNext());
                Assert.Contains("MERCENARY_NATIVE_SKINS_DISABLED System.TimeoutException", session.Log);
                Assert.Same(before, Session.Body.skins);
                Assert.Null(Session.Display);
            }
        }

        [Fact]
        public void RollbackRestoresOnlyAListThatStillHoldsTheCommittedSkins()
        {
            using (var session = new Session(deli: false))
            {
                var display = Session.Display.skins;
                // Rollback is an instance method, reached by reflection on the one loaded
                // MercenaryNativeSkins plug-in.
                Session.Call(typeof(MercenaryNativeSkins), "Rollback", session.Plugins.OfType<MercenaryNativeSkins>().Single());
                Assert.Equal(new[] { "skinMercDefault" }, Session.Body.skins.Select(s => s.name));
                // The display array stays the same instance while the body list is cut back to the
                // default skin.
                Assert.Same(display, Session.Display.skins);
            }
        }

        /// <summary>
        /// Reads the copied manifest, applies one fault, and writes the manifest back. Two faults
        /// also change asset files. A fault name with no case, such as the body-id one, rewrites
        /// the manifest with its content unchanged.
        /// </summary>
        private static void Break(string folder, string fault)
        {
            var path = Path.Combine(folder, "mercenary-native-assets.json");
            var manifest = JObject.Parse(File.ReadAllText(path));
            var skins = (JArray)manifest["skins"];
            switch (fault)
            {
                case "path": skins[0]["icon"]["file"] = "art/icon.png"; break;
                // Substring(1) drops the first character, leaving a digest one character short.
                case "short hash": skins[0]["icon"]["sha256"] = ((string)skins[0]["icon"]["sha256"]).Substring(1); break;
                // Overwrites icon.png with zero bytes, which the expected log reports as a size
                // out of bounds.
                case "empty file": File.WriteAllBytes(Path.Combine(folder, "icon.png"), new byte[0]); break;
                case "uppercase digest":
                    File.Copy(Path.Combine(folder, "icon.png"), Path.Combine(folder, "last.png"));
                    // The last entry's icon becomes a copy of icon.png named last.png, and its
                    // existing digest is uppercased.
                    skins.Last["icon"] = new JObject { ["file"] = "last.png", ["sha256"] = ((string)skins.Last["icon"]["sha256"]).ToUpperInvariant() };
                    break;
                case "schema": manifest["schema"] = 2; break;
                case "no entries": skins.Clear(); break;
                // Appends a copy of the first entry under a new id, so only the entry count
                // changes.
                case "eight entries": skins.Add(skins[0].DeepClone()); skins.Last["skinId"] = "ValnetixMercenaryEighth"; break;
                case "prefix": skins[0]["skinId"] = "MercenaryVelvetVendetta"; break;
                // Copies the first id onto the second entry, leaving two entries with one
                // identity.
                case "duplicate ids": skins[1]["skinId"] = skins[0]["skinId"]; break;
            }
            File.WriteAllText(path, manifest.ToString());
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so steps and failures start empty every time.
    /// </summary>
    public class StartupGuardTests
    {
        private readonly List<string> steps = new List<string>();
        private readonly List<Exception> failures = new List<Exception>();

        [Fact]
        public void NestedIteratorsRunInOrderAndOtherValuesPassThrough()
        {
            // Run takes a factory for the iterator, a deadline check and a failure sink. The steps
            // show the yielded inner iterator running to its end before outer continues. Only null
            // and "wait" come out, never the inner iterator object itself.
            var yielded = Drain(StartupGuard.Run(() => Outer(false), () => false, failures.Add));
            Assert.Equal(new[] { "outer", "inner", "inner done", "inner disposed", "outer done", "outer disposed" }, steps);
            Assert.Equal(new object[] { null, "wait" }, yielded);
            Assert.Empty(failures);
        }

        [Fact]
        public void TheDeadlineStopsEveryNestedStep()
        {
            int checks = 0;
            // The deadline check returns true on its third call. Neither "done" step is recorded,
            // so the run stopped before inner's second step, and both finally blocks still ran.
            Drain(StartupGuard.Run(() => Outer(false), () => ++checks > 2, failures.Add));
            Assert.Equal(new[] { "outer", "inner", "inner disposed", "outer disposed" }, steps);
            Assert.IsType<TimeoutException>(Assert.Single(failures));
        }

        [Fact]
        public void AFailureIsReportedOnceAndEndsTheRun()
        {
            Drain(StartupGuard.Run(() => Outer(true), () => false, failures.Add));
            // Inner throws after "inner done", so "outer done" never runs; the exception reaches
            // the sink exactly once.
            Assert.Equal(new[] { "outer", "inner", "inner done", "inner disposed", "outer disposed" }, steps);
            Assert.Equal("broken", Assert.Single(failures).Message);
        }

        [Fact]
        public void StoppingEarlyReportsACancellationAndDisposesTheIterators()
        {
            // After one MoveNext the run is paused inside the inner iterator.
            var run = StartupGuard.Run(() => Outer(false), () => false, failures.Add);
            run.MoveNext();
            ((IDisposable)run).Dispose();
            Assert.IsType<OperationCanceledException>(Assert.Single(failures));
            Assert.Contains("inner disposed", steps);
            Assert.Contains("outer disposed", steps);
        }

        /// <summary>
        /// Collects Current after each MoveNext that returns true, so the final false step adds
        /// nothing.
        /// </summary>
        private static List<object> Drain(IEnumerator run)
        {
            var yielded = new List<object>();
            while (run.MoveNext()) yielded.Add(run.Current);
            return yielded;
        }

        /// <summary>
        /// Yields the Inner iterator object itself rather than its items; the finally block records
        /// disposal whether the iterator ends, throws or is disposed early.
        /// </summary>
        private IEnumerator Outer(bool fail)
        {
            try
            {
                steps.Add("outer");
                yield return Inner(fail);
                steps.Add("outer done");
                yield return "wait";
            }
            finally
            {
                steps.Add("outer disposed");
            }
        }

        /// <summary>
        /// When fail is true it throws after "inner done", and the finally block still records
        /// disposal before the exception leaves.
        /// </summary>
        private IEnumerator Inner(bool fail)
        {
            try
            {
                steps.Add("inner");
                yield return null;
                steps.Add("inner done");
                if (fail) throw new InvalidOperationException("broken");
            }
            finally
            {
                steps.Add("inner disposed");
            }
        }
    }

    public class NativeRendererTests
    {
        /// <summary>
        /// "(Clone)" is accepted only on the first path segment. A suffix on the mesh, a deeper
        /// root and a bare mesh name without its root are all rejected.
        /// </summary>
        [Theory]
        [InlineData("mdlMerc/MercMesh", true)]
        [InlineData("mdlMerc(Clone)/MercSwordMesh", true)]
        [InlineData("mdlMerc/MercMesh(Clone)", false)]
        [InlineData("Armature/mdlMerc(Clone)/MercMesh", false)]
        [InlineData("MercMesh", false)]
        public void KnownNativePathsDropCloneOnTheRootOnly(string path, bool known)
        {
            Assert.Equal(known, NativeRenderers.IsKnownNativePath(path));
        }

        [Fact]
        public void EachModelYieldsExactlyOneOfEachNativeRenderer()
        {
            using (new Session())
            {
                var player = Game.SpawnPlayer().modelLocator.modelTransform;
                // Adds a second MercMesh and an unrelated Extra renderer as direct children of the
                // player model.
                foreach (var name in new[] { "MercMesh", "Extra" }) new GameObject(name).AddComponent<SkinnedMeshRenderer>().transform.SetParent(player, false);
                var display = Game.SpawnDisplay().GetComponentInChildren<CharacterModel>();
                // The three models are the body prefab's mdlMerc child, the spawned player model
                // and the display model.
                foreach (var model in new[] { Game.MercBody.transform.Find("mdlMerc").gameObject, player.gameObject, display.gameObject })
                {
                    var renderers = model.GetSkinRenderers<SkinnedMeshRenderer>(true);
                    // Despite the added duplicate and extra renderer, exactly MercMesh then
                    // MercSwordMesh come back.
                    Assert.Equal(new[] { "MercMesh", "MercSwordMesh" }, renderers.Select(r => r.name));
                    // The MercMesh returned is the one Transform.Find gives, not the duplicate
                    // added above.
                    Assert.Same(model.transform.Find("MercMesh"), renderers[0].transform);
                }
            }
        }
    }
}
