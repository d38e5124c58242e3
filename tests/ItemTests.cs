/*
 * Checks the plug-in's items through a HostSession: that they are registered once and carry the
 * expected fields and recipes, and how the refill key, item use and the wheel's second button
 * spend them. Each step gives or crafts items with text commands and reads inventory lines from
 * the state output, so the counts after a command show what was consumed.
 */
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>The plug-in's items and recipes, the refill key and using items.</summary>
    public class ItemTests
    {
        [Fact]
        public void ItemsAreRegisteredOnceWithTheirRecipes()
        {
            using HostSession session = new HostSession();
            session.Run("frames 5");
            // Five frames pass, yet the registration message appears exactly once, so registering
            // does not repeat each frame.
            Assert.Equal(1, HostSession.Count(session.Output, "Registered metal vials, the combined Allomantic Tincture, and Lerasium Bead."));
            foreach (string prefab in new[] { "MetalboundIronVial", "MetalboundSteelVial", "MetalboundPewterVial", "MetalboundTinVial", "MetalboundCopperVial", "MetalboundTincture", "MetalboundLerasiumNugget" })
            {
                Assert.Contains("gave 1 " + prefab, session.Run("give " + prefab));
            }
            string state = session.Run("state");
            Assert.Contains("item Iron Vial x1 [MetalboundIronVial] max stack 20, weight 0.3, food 0, consume effect none: A prepared metal vial that completely replenishes Iron reserve.", state);
            Assert.Contains("item Lerasium Bead x1 [MetalboundLerasiumNugget] max stack 10, weight 0.3, food 0, consume effect none", state);
            // A base-game item printed the same way serves as a reference for the field format.
            Assert.Contains("item $item_mead_tasty x1 [MeadTasty] max stack 10, weight 1, food 620, consume effect Tasty", session.Run("give MeadTasty", "state"));

            Assert.Contains("no recipe for MetalboundLerasiumNugget", session.Run("craft MetalboundLerasiumNugget"));
            // Crafting the Tincture uses up the one vial of each metal given above, so no vial
            // line remains.
            Assert.Contains("crafted 1 MetalboundTincture", session.Run("craft MetalboundTincture"));
            Assert.DoesNotContain("Vial x", session.Run("state"));
            // With 2 Iron, 2 Coal and 1 Honey the Steel Vial recipe is refused for lack of Honey;
            // one more Honey lets it succeed, yielding 5 vials and consuming the Iron and Honey.
            Assert.Contains("cannot craft MetalboundSteelVial: needs 2 Honey", session.Run("give Iron 2", "give Coal 2", "give Honey 1", "craft MetalboundSteelVial"));
            Assert.Contains("crafted 5 MetalboundSteelVial", session.Run("give Honey 1", "craft MetalboundSteelVial"));
            string crafted = session.Run("state");
            Assert.Contains("item Steel Vial x5", crafted);
            Assert.DoesNotContain("$item_iron", crafted);
            Assert.DoesNotContain("$item_honey", crafted);
        }

        [Fact]
        public void RefillKeyUsesOneTinctureToFillEveryReserve()
        {
            using HostSession session = new HostSession();
            // The V refill is refused in this order: not awakened, reserves already full, then no
            // Tincture; setting Tin to 3 of 120 is what makes the reserves not full.
            Assert.Contains("center: You have not awakened Allomancy.", session.Run("press V", "frames 1"));
            session.Run(HostSession.Mistborn, "respawn", "frames 1");
            Assert.Contains("center: All metal reserves are already full.", session.Run("press V", "frames 1"));
            session.Run(HostSession.Data("reserve.tin", "3"), "respawn");
            Assert.Contains("center: You need an Allomantic Tincture to refill every reserve.", session.Run("press V", "frames 1"));
            // With two Tinctures, one refill spends exactly one and fills Tin back to 120.
            Assert.Contains("center: All metal reserves completely replenished.", session.Run("give MetalboundTincture 2", "press V", "frames 1"));
            Assert.Equal(120f, session.Reserve("tin"));
            Assert.Contains("item Allomantic Tincture x1", session.Run("state"));
        }

        [Fact]
        public void UsingAVialRefillsItsMetalOnlyWhenAccessibleAndNotFull()
        {
            using HostSession session = new HostSession();
            // A Pewter Misting may not use an Iron Vial, and the refused vial stays in the
            // inventory.
            session.Run(HostSession.Data("allomancer_type", "PewterMisting"), HostSession.Data("reserve.iron", "5"), "frames 1", "give MetalboundIronVial", "give MetalboundTincture");
            Assert.Contains("center: Iron is not one of your Allomantic metals.", session.Run("use MetalboundIronVial"));
            Assert.Contains("item Iron Vial x1", session.Run("state"));

            session.Run(HostSession.Data("allomancer_type", "Unawakened"), "respawn", "give MetalboundTincture", "frames 1");
            Assert.Contains("center: You have not awakened Allomancy.", session.Run("use MetalboundTincture"));

            session.Run(HostSession.Mistborn, "respawn", "frames 1", "give MetalboundIronVial 2");
            // Of two Iron Vials, the first refills Iron to 120; the second is refused because Iron
            // is now full, so one vial stays.
            Assert.Contains("center: Iron reserve completely replenished.", session.Run("use MetalboundIronVial"));
            Assert.Equal(120f, session.Reserve("iron"));
            Assert.Contains("center: Iron reserve is already full.", session.Run("use MetalboundIronVial"));
            Assert.Contains("item Iron Vial x1", session.Run("state"));

            session.Run(HostSession.Data("reserve.iron", "7"), HostSession.Data("reserve.tin", "50"), "respawn", "give MetalboundIronVial", "frames 1");
            // Choosing a metal on the wheel with Mouse1 uses that metal's vial: Tin has none and
            // is refused, while Iron's single vial is spent.
            Assert.Contains("center: You need a Tin Vial.", session.Run(HostSession.Wheel("Tin", "Mouse1")));
            Assert.Contains("center: Iron reserve completely replenished.", session.Run(HostSession.Wheel("Iron", "Mouse1")));
            Assert.DoesNotContain("Iron Vial", session.Run("state"));
        }
    }
}
