// Stand-in for BepInEx (configuration): a main key with modifier keys, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _keys != null ? _keys.Skip(1) : Enumerable.Empty<KeyCode>();

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        private bool ModifiersHeld() => Modifiers.All(k => Input.GetKey(k));

        public string Serialize() => _keys != null && _keys.Length > 0 ? string.Join(" + ", _keys) : "None";

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                // Keys are split only on + in this stub. BepInEx also splits on spaces, commas,
                // semicolons and the vertical bar.
                KeyCode[] keys = str.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
