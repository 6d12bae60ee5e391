/*
 * Reads the model pack into a dictionary of models keyed by name. After the magic and version
 * check, two header tables give each pool entry's length and stride. The float and int word
 * streams are then rebuilt from their planes and cut into contiguous pool entries, each un-deltaed
 * in place before it is copied out. Every model then reads its bones, meshes and clips, with
 * meshes and animated tracks pointing into those pools by index. Any mismatch throws, and the
 * whole file must be consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MightGuyMod
{
    // Decoder for MightGuyModels.bin, the baked model pack: shared float and int
    // pools stored as byte-planes with delta coding, followed by the models with
    // their bones, meshes and animation clips.
    public static class MightGuyPack
    {
        /// <summary>
        /// A model name that appears twice keeps the later model, since the dictionary is written
        /// by indexer.
        /// </summary>
        public static Dictionary<string, ModelData> Load(string file)
        {
            byte[] raw = File.ReadAllBytes(file);
            using (var r = new BinaryReader(new MemoryStream(raw, false), Encoding.UTF8))
            {
                // The || stops reading at the first wrong byte, so the exception fires before any
                // header is consumed.
                if (r.ReadByte() != 'H' || r.ReadByte() != 'Z' || r.ReadByte() != 'P' || r.ReadByte() != '1')
                    throw new InvalidDataException("MightGuyModels.bin: bad magic");
                int version = r.ReadInt32();
                if (version != 1)
                    throw new InvalidDataException("MightGuyModels.bin: version " + version);

                int[] fLen, fStride, iLen, iStride;
                // The float header must come before the int header, matching the order of the two
                // ReadPlanes calls below.
                ReadHeads(r, out fLen, out fStride);
                ReadHeads(r, out iLen, out iStride);
                uint[] fWords = ReadPlanes(r);
                uint[] iWords = ReadPlanes(r);

                var fPool = new float[fLen.Length][];
                int at = 0;
                for (int i = 0; i < fLen.Length; i++)
                {
                    // Entries sit back to back in the word array, so at advances by each length;
                    // undelta works on raw uint bits, before any reinterpretation as float.
                    Undelta(fWords, at, fLen[i], fStride[i]);
                    var a = new float[fLen[i]];
                    // BlockCopy takes byte offsets, hence the factor 4; it copies the bit patterns
                    // unchanged into the float array.
                    Buffer.BlockCopy(fWords, at * 4, a, 0, fLen[i] * 4);
                    fPool[i] = a;
                    at += fLen[i];
                }
                var iPool = new int[iLen.Length][];
                at = 0;
                for (int i = 0; i < iLen.Length; i++)
                {
                    Undelta(iWords, at, iLen[i], iStride[i]);
                    var a = new int[iLen[i]];
                    Buffer.BlockCopy(iWords, at * 4, a, 0, iLen[i] * 4);
                    iPool[i] = a;
                    at += iLen[i];
                }

                var models = new Dictionary<string, ModelData>();
                int nModels = r.ReadInt32();
                for (int mi = 0; mi < nModels; mi++)
                {
                    var m = new ModelData();
                    string name = r.ReadString();

                    // Parent is an int index; the rest pose is read as 3 position, 4 rotation and
                    // 3 scale floats.
                    m.bones = new BoneData[r.ReadInt32()];
                    for (int i = 0; i < m.bones.Length; i++)
                    {
                        var b = new BoneData();
                        b.name = r.ReadString();
                        b.parent = r.ReadInt32();
                        b.rest = new PoseData { p = Floats(r, 3), q = Floats(r, 4), s = Floats(r, 3) };
                        m.bones[i] = b;
                    }

                    m.meshes = new MeshData[r.ReadInt32()];
                    for (int i = 0; i < m.meshes.Length; i++)
                    {
                        var d = new MeshData();
                        d.name = r.ReadString();
                        // A zero flag byte leaves texture null.
                        if (r.ReadByte() != 0) d.texture = r.ReadString();
                        // The color's float count is read from the stream, so it can be any
                        // length, including zero.
                        d.color = Floats(r, r.ReadInt32());
                        // Each of these ints indexes the pool; a negative one yields null for that
                        // attribute.
                        d.v = PoolFloats(fPool, r.ReadInt32());
                        d.n = PoolFloats(fPool, r.ReadInt32());
                        d.uv = PoolFloats(fPool, r.ReadInt32());
                        d.bw = PoolFloats(fPool, r.ReadInt32());
                        d.bi = PoolInts(iPool, r.ReadInt32());
                        d.tri = PoolInts(iPool, r.ReadInt32());
                        m.meshes[i] = d;
                    }

                    m.clips = new ClipData[r.ReadInt32()];
                    for (int i = 0; i < m.clips.Length; i++)
                    {
                        var c = new ClipData();
                        c.name = r.ReadString();
                        c.duration = r.ReadSingle();
                        c.loop = r.ReadByte() != 0;
                        int frames = r.ReadInt32();
                        int bones = r.ReadInt32();
                        c.frames = new FrameData[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            var fr = new FrameData();
                            fr.bones = new PoseData[bones];
                            for (int bi = 0; bi < bones; bi++)
                                fr.bones[bi] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                            c.frames[f] = fr;
                        }
                        for (int bi = 0; bi < bones; bi++)
                        {
                            // Ten tracks per bone: 0 to 2 fill p, 3 to 6 fill q, 7 to 9 fill s.
                            for (int track = 0; track < 10; track++)
                            {
                                byte kind = r.ReadByte();
                                float constant = 0f;
                                float[] series = null;
                                // Kind 0 is one float repeated over all frames; any other kind
                                // points to a pool entry that must have exactly one value per
                                // frame.
                                if (kind == 0)
                                {
                                    constant = r.ReadSingle();
                                }
                                else
                                {
                                    series = fPool[r.ReadInt32()];
                                    if (series.Length != frames)
                                        throw new InvalidDataException("MightGuyModels.bin: track length " + c.name);
                                }
                                for (int f = 0; f < frames; f++)
                                {
                                    PoseData pose = c.frames[f].bones[bi];
                                    float val = series == null ? constant : series[f];
                                    if (track < 3) pose.p[track] = val;
                                    else if (track < 7) pose.q[track - 3] = val;
                                    else pose.s[track - 7] = val;
                                }
                            }
                        }
                        m.clips[i] = c;
                    }

                    models[name] = m;
                }
                // Leftover bytes mean the counts and the content disagree, so the pack is rejected
                // rather than partly trusted.
                if (r.BaseStream.Position != raw.Length)
                    throw new InvalidDataException("MightGuyModels.bin: trailing bytes");
                return models;
            }
        }

        private static void ReadHeads(BinaryReader r, out int[] len, out int[] stride)
        {
            int n = r.ReadInt32();
            len = new int[n];
            stride = new int[n];
            for (int i = 0; i < n; i++)
            {
                len[i] = r.ReadInt32();
                stride[i] = r.ReadInt32();
            }
        }

        private static uint[] ReadPlanes(BinaryReader r)
        {
            int count = r.ReadInt32();
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length is
            // checked here.
            byte[] p = r.ReadBytes(count * 4);
            if (p.Length != count * 4) throw new EndOfStreamException("MightGuyModels.bin");
            var w = new uint[count];
            for (int i = 0; i < count; i++)
                w[i] = p[i] | (uint)p[count + i] << 8 | (uint)p[2 * count + i] << 16 | (uint)p[3 * count + i] << 24;
            return w;
        }

        private static void Undelta(uint[] w, int start, int length, int stride)
        {
            // A stride of zero or less means the entry is stored plain.
            if (stride <= 0) return;
            // A running sum per lane that leaves the first stride words as they are: with stride
            // 2, the words 1,4,2,3 become 1,4,3,7. The uint additions wrap on overflow.
            for (int i = start + stride; i < start + length; i++) w[i] += w[i - stride];
        }

        private static float[] Floats(BinaryReader r, int n)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadSingle();
            return a;
        }

        /// <summary>
        /// A negative index marks an absent array.
        /// </summary>
        private static float[] PoolFloats(float[][] pool, int index) { return index < 0 ? null : pool[index]; }

        private static int[] PoolInts(int[][] pool, int index) { return index < 0 ? null : pool[index]; }
    }
}
