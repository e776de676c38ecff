/*
 * Tests stowing cargo on the cart shelf and the lobby's mod-version handshake against the shared
 * Game world. The world is driven through text commands with world.Do, and the tests check both
 * the returned strings and the captured console log. ShelfRules builds carts directly to check
 * which slots a radio or crates may take.
 */
using BepInEx;
using BepInEx.Bootstrap;
using CrackMods.Shared;
using Xunit;

namespace CrackRadio.Tests
{
    public class CartAndLobbyTests
    {
        readonly World world = Game.World;
        string Log => Game.Log.ToString();

        [Fact]
        public void RadioSitsOnTheCartShelf()
        {
            Assert.Equal("radio: slot 4, position (9.80, 1.23, 4.65), heading 210", world.Do("stow"));
            Assert.StartsWith("crate: slot 0,", world.Do("crate 5"));
        }

        [Fact]
        public void ShelfRules()
        {
            var radio = World.Spawn<Radio>("Radio");
            var buckets = World.Cart(true, CartCargoBed.CargoKind.Bucket);
            // A cart meant for buckets does not count a radio as its kind of cargo.
            Assert.False(buckets.IsKind(radio));

            var held = World.Cart(true, CartCargoBed.CargoKind.Box);
            Assert.True(held.ServerStow(World.Spawn<HeldItem>("Crate"), 5));
            // Once a crate sits in slot 5, this cart refuses the radio at slot 4.
            Assert.False(held.ServerStow(radio, 4));

            var full = World.Cart(true, CartCargoBed.CargoKind.Box);
            Assert.True(full.ServerStow(radio, 1));
            // The radio asked for slot 1 still lands in slot 4.
            Assert.Equal(4, full.SlotOf(radio));
            for (int i = 0; i < 4; i++) Assert.True(full.ServerStow(World.Spawn<HeldItem>("Crate"), i));
            // Slots 0 to 3 still take crates, but slot 5 stays closed while the radio holds slot
            // 4.
            Assert.False(full.ServerStow(World.Spawn<HeldItem>("Crate"), 5));

            // Nothing under the shelf: the shelf slots' height, plus 0.3 for a radio with no collider.
            var bare = World.Cart(false, CartCargoBed.CargoKind.Box);
            var other = World.Spawn<Radio>("Radio");
            Assert.True(bare.ServerStow(other, 4));
            Assert.Equal(0.4 + 0.9 + 0.3, other.transform.position.y, 0.001);
        }

        [Fact]
        public void LobbyCarriesTheModToken()
        {
            world.Do("lobby");
            // The host advertises its mods in the lobby as name=version tokens.
            Assert.Contains("[CrackMods] lobby mods: radio=0.1.0", Log);
            Assert.StartsWith("entered lobby", world.Do("enter radio=0.1.0"));
            Assert.Equal("refused", world.Do("enter radio=0.0.9"));
            // A version mismatch and a missing entry are both refused, and each message names the
            // host's and the joiner's side.
            Assert.Contains("Couldn't join: CrackMods don't match the host. radio: host 0.0.9, you 0.1.0\n", Log);
            Assert.Equal("refused", world.Do("enter"));
            Assert.Contains("Couldn't join: CrackMods don't match the host. radio: host doesn't have it, you 0.1.0\n", Log);
        }

        [Fact]
        public void HandshakeRules()
        {
            // Mismatches are listed by mod name, cart before radio. The matching seat entry is
            // left out, and a mod only the joiner has shows as "host doesn't have it".
            Assert.Equal("CrackMods don't match the host. cart: host doesn't have it, you 1.0. radio: host 0.2.0, you 0.1.0",
                ModHandshake.Describe("radio=0.2.0;seat=1.0", "cart=1.0;radio=0.1.0;seat=1.0"));
            // Only the first CrackMod by GUID checks the host; here another one does.
            Chainloader.PluginInfos["com.pelvitra.crack.aaa"] = new PluginInfo();
            // The finally removes the fake plugin entry so later tests, which share Chainloader's
            // plugin table, see this plugin as the first one again.
            try { Assert.StartsWith("entered lobby", world.Do("enter radio=0.0.9")); }
            finally { Chainloader.PluginInfos.Remove("com.pelvitra.crack.aaa"); }
        }
    }
}
