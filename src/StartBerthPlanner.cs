/*
 * A planned start berth, kept in the frame of the island it was planned around, and the water
 * height that an at-sea berth is planned at: the height at which the boat's body floats now.
 */
using UnityEngine;
namespace NewBeginnings {
    internal enum StartBerthMode { AtSea }

    internal sealed class StartBerthPlan {
        internal PortChoice Destination;
        internal Transform Frame;
        internal StartBerthMode Mode;
        internal Vector3 LocalPosition;
        internal Vector3 LocalShorePosition;
        internal Quaternion LocalRotation;
    }

    internal static class StartBerthPlanner {
        // False with a reason when the boat has no body to float.
        internal static bool TryHeight(Rigidbody body, out float height, out string reason) {
            height = 0f;
            reason = null;
            if (body == null) {
                reason = "the starting boat has no body";
                return false;
            }
            height = body.position.y;
            return true;
        }
    }
}
