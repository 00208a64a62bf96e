/*
 * Tests of the deck scan and embarking on a host-world boat, of the item geometry used to pack
 * cargo (bounds, upright boxes, tabletop turns), of hull size tiers and of registered boat names.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NewBeginnings.Tests;

public class BoatGeometryTests
{
    /// <summary>
    /// Compares by the length of the difference vector, so a total error under 0.001 on all axes
    /// passes; the message prints both vectors to three decimals.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"{expected:F3} != {actual:F3}");

    /// <summary>
    /// Each call builds a new GameObject carrying a ShipItem, so items made this way are separate
    /// objects that tests can nest or give colliders.
    /// </summary>
    private static ShipItem Item() => new GameObject("item").AddComponent<ShipItem>();

    [Fact]
    public void ScanFindsTheDeckAndTheCabin()
    {
        TestWorld.Fresh();

        Assert.True(BoatCargoPlacement.TryScan(TestWorld.Selection("Cutter"), out var space));

        // Deck top at 1.0, cabin roof underside at 2.9, roof top (3.1) never a floor.
        Assert.NotEmpty(space.Cells);
        // Every scanned cell must sit on the deck top at 1.0 and report Level 2, so neither the
        // cabin roof nor anything below the deck is taken as floor.
        Assert.All(space.Cells, c => Assert.InRange(c.FloorY, 0.99f, 1.01f));
        Assert.All(space.Cells, c => Assert.Equal(2, c.Level));
        var covered = space.Cells.Where(c => !c.OpenDeck).ToList();
        Assert.NotEmpty(covered);
        Assert.All(covered, c => Assert.InRange(c.CeilingY, 2.89f, 2.91f));
        // Strictly fewer than half of the cells may be covered; for example, 40 cells allow at
        // most 19 under the cabin.
        Assert.True(covered.Count * 2 < space.Cells.Count);
        Vector3 spot = space.PlayerSpot;
        Assert.InRange(spot.y, 0.99f, 1.01f);
        // The player spot must coincide in x and z with some open-deck cell, not merely lie
        // somewhere on the deck.
        Assert.Contains(space.Cells, c => c.OpenDeck && Mathf.Abs(c.X - spot.x) < 0.01f && Mathf.Abs(c.Z - spot.z) < 0.01f);
        // A ResolvedStart with only Boat set, unlike the one built by TestWorld.Selection, must
        // make the scan fail.
        Assert.False(BoatCargoPlacement.TryScan(new ResolvedStart { Boat = TestWorld.Boat("Cutter") }, out _));
    }

    [Fact]
    public void EmbarkPlacesItemAndBodyInTheirFrames()
    {
        TestWorld.Fresh();
        // Moving and yawing the boat away from the origin makes the world-frame checks below
        // differ from the plain local offsets.
        TestWorld.Boat("Cutter").transform.SetPositionAndRotation(new Vector3(500f, 0f, 700f), Quaternion.Euler(0f, 40f, 0f));
        Assert.True(BoatCargoPlacement.TryScan(TestWorld.Selection("Cutter"), out var space));
        ShipItem item = Item();
        item.gameObject.AddComponent<BoxCollider>();
        var body = new GameObject("item body").AddComponent<ItemRigidbody>();
        Rigidbody rigidbody = body.gameObject.AddComponent<Rigidbody>();
        // A non-zero velocity is set so that its zeroing can be seen after embarking.
        rigidbody.velocity = Vector3.one;
        item.itemRigidbodyC = body;
        Vector3 local = new Vector3(0.5f, 1.2f, 2f);

        Assert.True(BoatCargoPlacement.TryEmbarkAndPosition(space, item, body, local, Quaternion.Euler(0f, 30f, 0f)));

        // The item's world position is the local point taken through BoatRoot, so it follows the
        // boat's 40 degree yaw and offset.
        Near(space.BoatRoot.TransformPoint(local), item.transform.position);
        Assert.Same(space.EmbarkCollider.transform.parent, item.currentActualBoat);
        Assert.Same(space.WalkCollider, item.currentWalkCol);
        // The unrotated walk copy of the Cutter lies at (0, -2000, 0).
        Near(new Vector3(0.5f, -1998.8f, 2f), body.transform.position);
        // The body keeps the given 30 degree yaw, not the boat's 40 degrees, because the walk copy
        // it sits in is unrotated; its position above is that copy's origin plus the local point.
        Near(Quaternion.Euler(0f, 30f, 0f) * Vector3.forward, body.transform.forward);
        Assert.True(rigidbody.isKinematic);
        Assert.Equal(Vector3.zero, rigidbody.velocity);
        // Without an item body, embarking must report failure.
        Assert.False(BoatCargoPlacement.TryEmbarkAndPosition(space, item, null, local, Quaternion.identity));
    }

    [Fact]
    public void BoundsOfBoxCapsuleAndSphereItems()
    {
        TestWorld.Fresh();
        ShipItem box = Item();
        box.transform.position = new Vector3(5f, 0f, 0f);
        BoxCollider boxCollider = box.gameObject.AddComponent<BoxCollider>();
        boxCollider.size = new Vector3(0.4f, 0.3f, 1.2f);
        boxCollider.center = new Vector3(0.1f, 0f, 0f);
        // With a 90 degree yaw, the 0.4 by 1.2 footprint swaps to 1.2 by 0.4. The 0.1 x offset of
        // the centre turns to -0.1 on z and is added to the position (5, 0, 0).
        Assert.True(StarterCargoGeometry.TryBounds(box, Quaternion.Euler(0f, 90f, 0f), out Bounds bounds));
        Near(new Vector3(1.2f, 0.3f, 0.4f), bounds.size);
        Near(new Vector3(5f, 0f, -0.1f), bounds.center);

        CapsuleCollider capsule = Item().gameObject.AddComponent<CapsuleCollider>();
        capsule.direction = 1;
        capsule.radius = 0.5f;
        capsule.height = 2f;
        Assert.True(StarterCargoGeometry.TryBounds(capsule.GetComponent<ShipItem>(), Quaternion.identity, out bounds));
        // An upright capsule of radius 0.5 and height 2 spans 1 across and 2 tall.
        Near(new Vector3(1f, 2f, 1f), bounds.size);

        ShipItem ball = Item();
        ball.transform.localScale = new Vector3(2f, 1f, 1f);
        ball.gameObject.AddComponent<SphereCollider>().radius = 0.5f;
        Assert.True(StarterCargoGeometry.TryBounds(ball, Quaternion.identity, out bounds));
        // With x scale 2, the sphere's radius is expected to grow by the largest scale on every
        // axis, giving 2 by 2 by 2 rather than an ellipsoid's 2 by 1 by 1.
        Near(Vector3.one * 2f, bounds.size);

        // A collider on an untagged child is not the item's.
        ShipItem bare = Item();
        Item().gameObject.AddComponent<BoxCollider>().transform.SetParent(bare.transform, false);
        // The child carries its own ShipItem, and bare has no collider on its own object, so
        // TryBounds finds nothing for bare.
        Assert.False(StarterCargoGeometry.TryBounds(bare, Quaternion.identity, out _));
    }

    [Fact]
    public void UprightBoxesAndTabletopTurn()
    {
        TestWorld.Fresh();
        ShipItem crate = Item();
        crate.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.3f, 1.2f);
        Quaternion yawed = Quaternion.Euler(0f, 20f, 0f);

        Assert.True(StarterCargoGeometry.IsUprightBox(crate, Quaternion.identity));
        // Pitching by 30 degrees is enough to stop a box counting as upright.
        Assert.False(StarterCargoGeometry.IsUprightBox(crate, Quaternion.Euler(30f, 0f, 0f)));
        Assert.True(StarterCargoGeometry.TryTabletopRotation(crate, yawed, out Quaternion turn));
        // The turn must keep the up axis vertical, and its x axis must line up, with either sign,
        // with the forward axis of the 20 degree yaw.
        Near(Vector3.up, turn * Vector3.up);
        Assert.InRange(Mathf.Abs(Vector3.Dot(turn * Vector3.right, yawed * Vector3.forward)), 0.999f, 1.001f);
        Assert.False(StarterCargoGeometry.TryTabletopRotation(crate, Quaternion.Euler(30f, 0f, 0f), out _));

        crate.gameObject.AddComponent<SphereCollider>();
        // Once a second, non-box collider is added, the same item no longer counts as an upright
        // box.
        Assert.False(StarterCargoGeometry.IsUprightBox(crate, Quaternion.identity));
    }

    [Fact]
    public void HullSizeTiers()
    {
        // The tier does not follow the first number alone: 13 by 2.2 is Small while 12 by 2.5 is
        // Medium, so the second number also decides.
        Assert.Equal(BoatSize.Small, BoatSizing.FromHull(13f, 2.2f));
        Assert.Equal(BoatSize.Medium, BoatSizing.FromHull(12f, 2.5f));
        Assert.Equal(BoatSize.Large, BoatSizing.FromHull(30f, 2f));
        // A zero or NaN measurement gives no tier at all, rather than a default.
        Assert.Null(BoatSizing.FromHull(0f, 2f));
        Assert.Null(BoatSizing.FromHull(12f, float.NaN));
    }

    [Fact]
    public void RegisteredNames()
    {
        TestWorld.Fresh();
        PurchasableBoat cutter = TestWorld.Boat("Cutter"), ketch = TestWorld.Boat("Ketch");

        // Surrounding spaces are trimmed before the name is stored.
        Assert.True(BoatNames.Register(cutter, "  Sea Wren "));
        Assert.Equal("Sea Wren", BoatNames.DisplayName(cutter, "Cutter"));
        // Registering again for the same boat replaces the earlier name.
        Assert.True(BoatNames.Register(cutter, "Gull"));
        Assert.Equal("Gull", BoatNames.DisplayName(cutter, "Cutter"));
        // A name of only spaces is refused, and the fallback passed to DisplayName is shown
        // instead, as it is for a null boat.
        Assert.False(BoatNames.Register(ketch, " "));
        Assert.Equal("Ketch", BoatNames.DisplayName(ketch, "Ketch"));
        Assert.Equal("none", BoatNames.DisplayName(null, "none"));

        // A destroyed boat's entry goes; a live one stays.
        Assert.True(BoatNames.Register(ketch, "Tern"));
        Object.Destroy(cutter.gameObject);
        Assert.Equal("Tern", BoatNames.DisplayName(ketch, "Ketch"));
        // The private static Registrations list is read by reflection and must hold exactly one
        // entry, the live ketch's, after the DisplayName call.
        Assert.Single((IList)typeof(BoatNames).GetField("Registrations", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
    }
}
