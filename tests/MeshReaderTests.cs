/*
 * Checks the two private ReadMesh methods, the PWE2 reader of MercenaryNativeSkins and the PWE1
 * reader of DeliDuelist, against the Mercenary's sword renderer and its mesh. MeshFile writes a
 * small valid file for either signature, and Read(string, string, Session) breaks one field of it
 * per fault. Each fault must throw InvalidDataException with the message for that reader. The PWE2
 * reader is given the bytes directly. The PWE1 reader is given a path, so the bytes go to a
 * temporary file that is deleted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EclipsePlaytestMercenaryE7;
using Host;
using UnityEngine;
using Valnetix.Mercenary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The two mesh readers: MercenaryNativeSkins.ReadMesh (PWE2) and DeliDuelist.ReadMesh (PWE1),
    /// against the Mercenary's sword renderer and its native mesh.
    /// </summary>
    public class MeshReaderTests
    {
        /// <summary>
        /// Each row holds the fault, the PWE2 message and the PWE1 message. A null PWE1 message
        /// means that case is only checked for PWE2.
        /// </summary>
        public static IEnumerable<object[]> Faults => new[]
        {
            new object[] { "signature", "Mesh signature", "Invalid mesh signature." },
            new object[] { "vertices", "Mesh dimensions", "Invalid mesh dimensions." },
            new object[] { "partial triangle", "Mesh dimensions", "Invalid mesh dimensions." },
            new object[] { "bone count", "Mesh dimensions", "Invalid mesh dimensions." },
            new object[] { "missing bone", "Bone-name mapping", "Missing reference bone: Nowhere" },
            new object[] { "repeated bone", "Bone-name mapping", null },
            new object[] { "inverse bind", "Native inverse-bind mismatch", null },
            new object[] { "joint", "Joint index", "Bone out of range." },
            new object[] { "negative weight", "Negative weight", "Invalid skin weight." },
            new object[] { "weight sum", "Weight sum", "Invalid skin weight." },
            new object[] { "triangle", "Triangle index", "Triangle out of range." },
            new object[] { "trailing", "Trailing mesh bytes", "Unexpected trailing mesh data." }
        };

        [Theory]
        [MemberData(nameof(Faults))]
        public void AFaultyFileIsRejectedWhole(string fault, string pwe2Message, string pwe1Message)
        {
            // boot: false starts the session without booting. The DeliDuelist instance is still
            // taken from session.Plugins.
            using (var session = new Session(boot: false))
            {
                Assert.Equal(pwe2Message, Assert.Throws<InvalidDataException>(() => Read("PWE2", fault, session)).Message);
                // The inverse-bind fault needs file.Binds, which is null for PWE1, so that case
                // cannot run for PWE1.
                if (pwe1Message != null) Assert.Equal(pwe1Message, Assert.Throws<InvalidDataException>(() => Read("PWE1", fault, session)).Message);
            }
        }

        [Fact]
        public void JointsListedInAnotherOrderLandInTheRenderersBoneOrder()
        {
            using (var session = new Session(boot: false))
            {
                foreach (var signature in new[] { "PWE2", "PWE1" })
                {
                    var file = new MeshFile(signature, Renderer, Reference);
                    file.Bones.Reverse();
                    file.Binds?.Reverse();
                    var mesh = Read(file, signature == "PWE1", session);
                    // Bones are reversed, so file joint 0 names the renderer's bone 92, joint 1
                    // bone 91, and so on. Joints 0 to 3 must come out as renderer indices 92, 91,
                    // 90 and 89.
                    Assert.Equal(new[] { 92, 91, 90, 89 }, new[] { mesh.boneWeights[0].boneIndex0, mesh.boneWeights[0].boneIndex1, mesh.boneWeights[0].boneIndex2, mesh.boneWeights[0].boneIndex3 });
                    // For both signatures, every bind pose in the result must match the
                    // reference's, bone for bone, to four decimal places.
                    for (int bone = 0; bone < 93; bone++) for (int i = 0; i < 16; i++) Assert.Equal(Reference.bindposes[bone][i / 4, i % 4], mesh.bindposes[bone][i / 4, i % 4], 4);
                }
            }
        }

        private static SkinnedMeshRenderer Renderer => Game.MercBody.transform.Find("mdlMerc/MercSwordMesh").GetComponent<SkinnedMeshRenderer>();

        private static Mesh Reference => Renderer.sharedMesh;

        private static Mesh Read(string signature, string fault, Session session)
        {
            var file = new MeshFile(signature, Renderer, Reference);
            switch (fault)
            {
                case "signature": file.Signature = "PWE3"; break;
                // Two vertices, while the triangle still uses index 2. This is expected to be
                // reported as a dimensions error.
                case "vertices": file.VertexCount = 2; break;
                // Four indices cannot be split into triangles of three.
                case "partial triangle": file.Triangles = new[] { 0, 1, 2, 0 }; break;
                // Dropping the last bone leaves 92 names against the renderer's 93.
                case "bone count": file.Bones.RemoveAt(92); file.Binds?.RemoveAt(92); break;
                case "missing bone": file.Bones[5] = "Nowhere"; break;
                case "repeated bone": file.Bones[5] = file.Bones[6]; break;
                // Shifts the translation term of bone 7's inverse bind by 0.01, so it no longer
                // matches the native one.
                case "inverse bind": var bind = file.Binds[7]; bind[0, 3] += .01f; file.Binds[7] = bind; break;
                // 93 is one past the last bone index, 92.
                case "joint": file.Joints[1] = 93; break;
                // The weights sum to 1, but one of them is negative.
                case "negative weight": file.Weights = new[] { 1.1f, -.1f, 0, 0 }; break;
                // The weights sum to 0.9, not 1.
                case "weight sum": file.Weights = new[] { .5f, .3f, .1f, 0 }; break;
                // Index 3 points past the three vertices 0 to 2.
                case "triangle": file.Triangles = new[] { 0, 1, 3 }; break;
                case "trailing": file.Trailing = new byte[] { 0 }; break;
            }
            return Read(file, signature == "PWE1", session);
        }

        /// <summary>
        /// The reader is chosen by signature: PWE2 goes to the static native reader, PWE1 to the
        /// plug-in's instance reader.
        /// </summary>
        private static Mesh Read(MeshFile file, bool deli, Session session)
        {
            if (!deli) return (Mesh)Session.Call(typeof(MercenaryNativeSkins), "ReadMesh", null, file.Bytes(), Renderer, Reference);
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, file.Bytes());
                return (Mesh)Session.Call(typeof(DeliDuelist), "ReadMesh", session.Plugins.OfType<DeliDuelist>().Single(), path, Renderer, Reference);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Writes a mesh file: a triangle weighted to the first four joints of the file, whose joints
        /// and (for PWE2) inverse binds start as the renderer's own.
        /// </summary>
        private sealed class MeshFile
        {
            public MeshFile(string signature, SkinnedMeshRenderer renderer, Mesh reference)
            {
                Signature = signature;
                Bones = renderer.bones.Select(b => b.name).ToList();
                // Only PWE2 files carry inverse binds. A null list writes none.
                Binds = signature == "PWE2" ? reference.bindposes.ToList() : null;
            }

            public string Signature;
            public List<string> Bones;
            public List<Matrix4x4> Binds;
            public int VertexCount = 3;
            public int[] Joints = { 0, 1, 2, 3 };
            public float[] Weights = { .5f, .3f, .2f, 0 };
            public int[] Triangles = { 0, 1, 2 };
            public byte[] Trailing = new byte[0];

            public byte[] Bytes()
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                // The signature and names are written as raw bytes, because BinaryWriter's string
                // overload would add its own length prefix.
                writer.Write(Encoding.ASCII.GetBytes(Signature));
                writer.Write(VertexCount);
                // This is the count of triangle indices, not of triangles. A single triangle
                // writes 3.
                writer.Write(Triangles.Length);
                writer.Write(Bones.Count);
                foreach (var name in Bones)
                {
                    // Each name is written as its UTF-8 byte length followed by its bytes.
                    writer.Write(Encoding.UTF8.GetByteCount(name));
                    writer.Write(Encoding.UTF8.GetBytes(name));
                }
                // Each matrix is written as 16 floats, row by row (i / 4 is the row, i % 4 the
                // column).
                foreach (var bind in Binds ?? new List<Matrix4x4>()) for (int i = 0; i < 16; i++) writer.Write(bind[i / 4, i % 4]);
                for (int v = 0; v < VertexCount; v++)
                {
                    // Every vertex writes eight floats, the first being its index, and then the
                    // same four joints and four weights.
                    foreach (var f in new float[] { v, 0, 0, 0, 0, 1, 0, 0 }) writer.Write(f);
                    foreach (var joint in Joints) writer.Write(joint);
                    foreach (var weight in Weights) writer.Write(weight);
                }
                foreach (var index in Triangles) writer.Write(index);
                // Write(byte[]) adds no length, so any trailing bytes land right after the last
                // triangle index.
                writer.Write(Trailing);
                return stream.ToArray();
            }
        }
    }
}
