#region Using Statements

using System;
using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Core.Serialization;
using LitJson;
using System.Runtime.CompilerServices;

#endregion

namespace Carbon.Attributes
{
    [Serializable]
    public struct Suid : IComparable, IComparable<Suid>, IEquatable<Suid>, IBinaryStreamSerializable
    {
        public static Suid Empty = new Suid(0);

        private ulong mBits;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Suid NewSuid()
        {
#if !CARBON_SHIPPING
            throw new Exception("Compaile-time error, do not call.");
#endif
            return Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Suid(ulong bits)
        {
            mBits = bits;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CompareTo(object obj)
        {
            if (!(obj is Suid))
            {
                return -1;
            }

            return CompareTo((Suid)obj);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CompareTo(Suid other)
        {
            if (mBits < other.mBits)
            {
                return -1;
            }

            if (mBits > other.mBits)
            {
                return 1;
            }

            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Equals(Suid other)
        {
            return mBits == other.mBits;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            if (!(obj is Suid))
            {
                return false;
            }

            return Equals((Suid)obj);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool operator ==(Suid a, Suid b)
        {
            return a.mBits == b.mBits;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool operator !=(Suid a, Suid b)
        {
            return a.mBits != b.mBits;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool operator ==(Suid a, object b)
        {
            if (b is Suid)
            {
                return a == (Suid)b;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool operator !=(Suid a, object b)
        {
            if (b is Suid)
            {
                return a != (Suid)b;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool operator ==(object a, Suid b)
        {
            if (a is Suid)
            {
                return (Suid)a == b;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool operator !=(object a, Suid b)
        {
            if (a is Suid)
            {
                return (Suid)a != b;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            return mBits.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return $"SUID({RawData})";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Suid Parse(string s)
        {
            int openIndex = s.IndexOf('(');
            int closeIndex = s.IndexOf(')');
            if (openIndex != -1 && closeIndex != -1 && openIndex < closeIndex)
            {
                string number = s.Substring(openIndex + 1, closeIndex - openIndex - 1);
                return new Suid(Convert.ToUInt64(number));
            }
            throw new Exception("Expected Suid string format is \"SUID(number)\"");
        }

        public ulong RawData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mBits;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mBits = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterForSerialization()
        {
            JSONHelper.RegisterExportCallback<Suid>(ExportToJSON);

            JSONHelper.RegisterImportCallback<Suid, long>(ImportFromJSON);
            JSONHelper.RegisterImportCallback<Suid, int>(ImportFromJSON);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ExportToJSON(Suid obj, JsonWriter writer)
        {
            writer.Write(obj.RawData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Suid ImportFromJSON(long input)
        {
            return new Suid((ulong)input);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Suid ImportFromJSON(int input)
        {
            return new Suid((ulong)input);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(BinaryStreamWriter writer)
        {
            writer.Write(mBits);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Read(BinaryStreamReader reader)
        {
            mBits = reader.ReadUInt64();
        }
    }
}
