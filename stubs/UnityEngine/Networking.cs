// Stand-in for Unity (UnityEngine): Networking. Plain own code written from the plug-in's calls.
// One host, so the server is always active.
using System.IO;

namespace UnityEngine.Networking
{
    public class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        uint id;

        /// <summary>Unique per object, given on first use.</summary>
        public NetworkInstanceId netId => new NetworkInstanceId(id != 0 ? id : id = ++lastId);
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
    }

    /// <summary>Reads back what a NetworkWriter wrote, in the same layout.</summary>
    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0])); }

        public bool ReadBoolean() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public class NetworkServer
    {
        public static bool active { get; set; } = true;
    }

    /// <summary>Little-endian values into a byte buffer: bool and byte one byte, int and float four,
    /// Vector3 three floats.</summary>
    public class NetworkWriter
    {
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(buffer); }

        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);

        public byte[] ToArray() { writer.Flush(); return buffer.ToArray(); }
    }
}
