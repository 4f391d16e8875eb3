/*
 * Tests the reflection helpers in Reflect. Get and Set must find members on base types and fall
 * back to a case-insensitive match. Call must pick an overload by argument count. FindType must
 * prefer the game assembly's type over a same-named one.
 */
using System;
using Xunit;

namespace FennoVio.Tests
{
    // The lookups that registration and tracking rest on (Reflect.cs).
    public class ReflectTests
    {
        /// <summary>
        /// Root's private field and property can only be reached from a Leaf if the lookup walks up
        /// to the base type.
        /// </summary>
        class Root { private float health = 5f; public int Level { get; set; } }
        public class ContentDatabase { }
        class Leaf : Root { public float maxHealth = 9f; internal int Twice(int a, int b) => 2 * (a + b); int Twice(int a) => 2 * a; }

        [Fact]
        public void GetAndSetWalkBaseTypesAndFallBackToIgnoreCase()
        {
            var leaf = new Leaf();
            Assert.Equal(5f, Reflect.Get(leaf, "health"));
            Assert.Equal(9f, Reflect.Get(leaf, "MaxHealth"));
            Assert.Null(Reflect.Get(leaf, "nothing"));
            // Set tries each name in turn: "missing" fails, then "level" matches Level ignoring
            // case. The 3.6 is expected to become 4, so it is rounded, not truncated.
            Assert.True(Reflect.Set(leaf, 3.6, "missing", "level"));
            Assert.Equal(4, leaf.Level);
            // A string cannot be turned into the float health, so Set must report false.
            Assert.False(Reflect.Set(leaf, "text", "health"));
        }

        [Fact]
        public void CallMatchesByNameAndArgumentCount()
        {
            var leaf = new Leaf();
            Assert.Equal(10, Reflect.Call(leaf, "Twice", 2, 3));
            Assert.Equal(4, Reflect.Call(leaf, "Twice", 2));
            Assert.Null(Reflect.Call(leaf, "Twice", 1, 2, 3));
        }

        [Fact]
        public void FindTypePrefersTheGameAssembly()
        {
            var game = typeof(Landfall.TABS.ContentDatabase);
            // Clears the cached scan so the lookup runs afresh. The nested ContentDatabase above
            // shares the simple name, so the game's type has to win.
            Reflect.ResetTypeScan();
            Assert.Same(game, Reflect.FindType(null, "ContentDatabase"));
            Assert.Same(typeof(Leaf), Reflect.FindType(typeof(Root), "Nowhere.Leaf", "Leaf"));
        }
    }
}
