// Stand-in for the game server's definitions and value types (VRage, VRage.Game,
// VRage.ObjectBuilders, VRage.Utils, VRageMath, Sandbox.Definitions): item definition ids written
// as "MyObjectBuilder_Ingot/Iron", physical item definitions with display name and volume, the
// definition manager the host fills, fixed-point amounts and colours.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VRage.Game;
using VRage.ObjectBuilders;
using VRage.Utils;

namespace VRage
{
    /// <summary>
    /// The VRage type keeps six decimal places in a long; this stub keeps a decimal, so amounts
    /// finer than a millionth are not rounded, unlike the game.
    /// </summary>
    public struct MyFixedPoint
    {
        private readonly decimal _value;

        private MyFixedPoint(decimal value) => _value = value;

        public static explicit operator MyFixedPoint(int value) => new MyFixedPoint(value);
        public static explicit operator MyFixedPoint(float value) => new MyFixedPoint((decimal)value);
        public static explicit operator int(MyFixedPoint value) => (int)value._value;
        public static MyFixedPoint operator +(MyFixedPoint a, MyFixedPoint b) => new MyFixedPoint(a._value + b._value);
        public static MyFixedPoint operator -(MyFixedPoint a, MyFixedPoint b) => new MyFixedPoint(a._value - b._value);
        public static MyFixedPoint operator *(MyFixedPoint a, MyFixedPoint b) => new MyFixedPoint(a._value * b._value);
        public static bool operator >(MyFixedPoint a, MyFixedPoint b) => a._value > b._value;
        public static bool operator <(MyFixedPoint a, MyFixedPoint b) => a._value < b._value;
        public static bool operator >=(MyFixedPoint a, MyFixedPoint b) => a._value >= b._value;
        public static bool operator <=(MyFixedPoint a, MyFixedPoint b) => a._value <= b._value;
        public static MyFixedPoint Min(MyFixedPoint a, MyFixedPoint b) => a < b ? a : b;

        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }
}

namespace VRageMath
{
    /// <summary>
    /// VRage's Color also has an alpha channel; this stub has no alpha at all.
    /// </summary>
    public struct Color
    {
        public byte R, G, B;

        public Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static Color Red => new Color(255, 0, 0);
        public static Color Green => new Color(0, 128, 0);
        public static Color White => new Color(255, 255, 255);
    }
}

namespace VRage.Utils
{
    /// <summary>
    /// The game's MyStringHash stores an integer hash from a shared registry; this stub stores the
    /// string itself and compares by text, and it turns null into an empty string.
    /// </summary>
    public struct MyStringHash : IEquatable<MyStringHash>
    {
        public string String { get; }

        private MyStringHash(string value) => String = value ?? "";

        public static MyStringHash GetOrCompute(string value) => new MyStringHash(value);

        public bool Equals(MyStringHash other) => String == other.String;
        public override bool Equals(object obj) => obj is MyStringHash other && Equals(other);
        public override int GetHashCode() => String.GetHashCode();
        public override string ToString() => String;
    }
}

namespace VRage.ObjectBuilders
{
    /// <summary>The kind of an object builder, printed as its name, for example "MyObjectBuilder_Ingot".</summary>
    public struct MyObjectBuilderType : IEquatable<MyObjectBuilderType>
    {
        private readonly string _name;

        private MyObjectBuilderType(string name) => _name = name;

        public static MyObjectBuilderType Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Empty object builder type.", nameof(value));
            return new MyObjectBuilderType(value.Trim());
        }

        public bool Equals(MyObjectBuilderType other) => _name == other._name;
        public override bool Equals(object obj) => obj is MyObjectBuilderType other && Equals(other);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
        public override string ToString() => _name;
    }

    public abstract class MyObjectBuilder_Base
    {
        public MyDefinitionId DefinitionId { get; set; }
    }

    public static class MyObjectBuilderSerializer
    {
        /// <summary>A new object builder for the item of this definition id.</summary>
        public static MyObjectBuilder_Base CreateNewObject(MyDefinitionId id) => new MyObjectBuilder_PhysicalObject { DefinitionId = id };
    }
}

namespace VRage.Game
{
    public struct MyDefinitionId : IEquatable<MyDefinitionId>
    {
        public MyObjectBuilderType TypeId { get; }
        public MyStringHash SubtypeId { get; }
        public string SubtypeName => SubtypeId.String;

        public MyDefinitionId(MyObjectBuilderType typeId, string subtypeName)
        {
            TypeId = typeId;
            SubtypeId = MyStringHash.GetOrCompute(subtypeName);
        }

        /// <summary>Reads "TypeId/SubtypeName", for example "MyObjectBuilder_Ingot/Iron".</summary>
        public static bool TryParse(string value, out MyDefinitionId id)
        {
            id = default(MyDefinitionId);
            var slash = value?.IndexOf('/') ?? -1;
            if (slash <= 0) return false;
            id = new MyDefinitionId(MyObjectBuilderType.Parse(value.Substring(0, slash)), value.Substring(slash + 1));
            return true;
        }

        public bool Equals(MyDefinitionId other) => TypeId.Equals(other.TypeId) && SubtypeId.Equals(other.SubtypeId);
        public override bool Equals(object obj) => obj is MyDefinitionId other && Equals(other);
        public override int GetHashCode() => TypeId.GetHashCode() * 397 ^ SubtypeId.GetHashCode();
        public static bool operator ==(MyDefinitionId a, MyDefinitionId b) => a.Equals(b);
        public static bool operator !=(MyDefinitionId a, MyDefinitionId b) => !a.Equals(b);
        public override string ToString() => $"{TypeId}/{SubtypeName}";
    }

    public class MyDefinitionBase
    {
        public MyDefinitionId Id { get; set; }
        public string DisplayNameText { get; set; }
    }

    public class MyObjectBuilder_PhysicalObject : MyObjectBuilder_Base
    {
    }
}

namespace Sandbox.Definitions
{
    public class MyPhysicalItemDefinition : MyDefinitionBase
    {
        /// <summary>Volume of one unit.</summary>
        public float Volume { get; set; }
    }

    /// <summary>Holds the definitions the host has loaded.</summary>
    public class MyDefinitionManager
    {
        public static MyDefinitionManager Static { get; } = new MyDefinitionManager();

        private readonly Dictionary<MyDefinitionId, MyDefinitionBase> _definitions = new Dictionary<MyDefinitionId, MyDefinitionBase>();

        /// <summary>Host side: loads a definition, replacing one of the same id.</summary>
        public void Add(MyDefinitionBase definition) => _definitions[definition.Id] = definition;

        public IEnumerable<MyDefinitionBase> GetAllDefinitions() => _definitions.Values.ToList();

        public List<MyPhysicalItemDefinition> GetPhysicalItemDefinitions() => _definitions.Values.OfType<MyPhysicalItemDefinition>().ToList();

        public bool TryGetPhysicalItemDefinition(MyDefinitionId id, out MyPhysicalItemDefinition definition)
        {
            definition = _definitions.TryGetValue(id, out var found) ? found as MyPhysicalItemDefinition : null;
            return definition != null;
        }
    }
}
