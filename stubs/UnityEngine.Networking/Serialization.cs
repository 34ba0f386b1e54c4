// Stand-in for UNet's NetworkWriter / NetworkReader (not available here): real little-endian bytes,
// packed (varint) uints, objects travel as their netId and are found again on read.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }

        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }

        // One overload per primitive the plug-in writes, so a narrow value never silently widens to another overload.
        public void Write(byte v) => w.Write(v);
        public void Write(sbyte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(ushort v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(float v) => w.Write(v);

        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(NetworkInstanceId v) => WritePackedUInt32(v.Value);

        public void Write(GameObject v)
        {
            NetworkIdentity id = v ? v.GetComponent<NetworkIdentity>() : null;
            Write(id ? id.netId : NetworkInstanceId.Zero);
        }

        /// <summary>
        /// This stub writes 7-bit groups low first, with the top bit set when more follow, so 300
        /// becomes 0xAC 0x02; UNet's own writer packs differently (one byte up to 240, then
        /// prefixed forms), so these bytes are not UNet's wire format.
        /// </summary>
        public void WritePackedUInt32(uint v)
        {
            while (v >= 0x80) { w.Write((byte)(v | 0x80)); v >>= 7; }
            w.Write((byte)v);
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader r;

        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer ?? new byte[0]), Encoding.UTF8); }

        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        /// <summary>
        /// This stub always looks the object up through ClientScene; UNet's reader uses
        /// NetworkServer.FindLocalObject while the server is active.
        /// </summary>
        public GameObject ReadGameObject()
        {
            NetworkInstanceId id = ReadNetworkId();
            return id.IsEmpty() ? null : ClientScene.FindLocalObject(id);
        }

        public uint ReadPackedUInt32()
        {
            uint v = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 28) throw new FormatException("packed uint32 too long");
                byte b = r.ReadByte();
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
        }
    }
}
