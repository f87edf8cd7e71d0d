using System.Numerics;
using Newtonsoft.Json.Linq;

namespace MyCon.Sys
{
    /// <summary>
    /// A set of rights: the action bits of a station's Power text, JSON such as {"Action":"48"}
    /// (the bits as a decimal number).
    /// </summary>
    public class PowerJson
    {
        public MyBigInt Action { get; set; } = new MyBigInt(0);

        public PowerJson() { }

        public PowerJson(string power)
        {
            if (string.IsNullOrWhiteSpace(power)) return;
            Action = new MyBigInt(BigInteger.Parse((string)JObject.Parse(power)["Action"] ?? "0"));
        }

        public static PowerJson MaxValue => new PowerJson { Action = new MyBigInt(BigInteger.Pow(2, 1024) - 1) };

        public static PowerJson operator |(PowerJson a, PowerJson b) => new PowerJson { Action = new MyBigInt(a.Action.Value | b.Action.Value) };
    }

    /// <summary>A bit set of any width.</summary>
    public class MyBigInt
    {
        public BigInteger Value { get; }

        public MyBigInt(BigInteger value) { Value = value; }

        public static MyBigInt CreateByBitPositon(uint position) => new MyBigInt(BigInteger.One << (int)position);

        public static MyBigInt operator &(MyBigInt a, MyBigInt b) => new MyBigInt(a.Value & b.Value);

        public bool IsZero() => Value.IsZero;
    }

    /// <summary>A station the user holds, with its rights, as AdminBiz reads it.</summary>
    public class RoleEntity
    {
        public long StandardRoleId { get; set; }
        public string StandardRoleCode { get; set; }
        public string StandardRoleType { get; set; }
        public string Power { get; set; }
    }
}
