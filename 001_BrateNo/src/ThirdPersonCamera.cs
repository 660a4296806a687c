using UnityEngine;

namespace BrateNo {
	// Third-person orbit camera with collision and trauma shake.
	// Add to your Main Camera and point `target` at the player.
	public class ThirdPersonCamera : MonoBehaviour {
		public Transform target;           // player root
		public float distance = 8f;        // initial follow distance
		public float minDistance = 1.5f;
		public float maxDistance = 16f;
		public float zoomSensitivity = 1.0f; // notches per scroll tick
		public float pivotHeight = 1.0f;   // focus point height above target
		public float sensitivity = 2.5f;   // mouse look scale
		public float minPitch = -30f;
		public float maxPitch = 75f;
		public float collisionRadius = 0.3f;

		[Tooltip("At top slide speed the view widens by this many degrees and trails this much further back (PlayerController.SpeedRush).")]
		public float speedFovKick = 9f;

		[Tooltip("At top slide speed the view widens by this many degrees and trails this much further back (PlayerController.SpeedRush).")]
		public float speedPullBack = 1.5f;

		public bool invertY;

		private float yaw;
		private float pitch = 20f;

		// Speed rush: the rider whose speed widens the view, looked up again
		// whenever the target changes.
		private PlayerController rider;
		private Transform riderOf;
		private float rush;

		private float currentDistance;

		// Camera shake, decaying over time.
		private static float trauma;

		public static void Shake(float amount) {
			// Shake strength is scaled by the player's setting and capped at 1, so repeated hits
			// stack only up to full trauma.
			trauma = Mathf.Clamp01(trauma + amount * GameSettings.CameraShake);
		}
		private Camera cam;

		// Replay showcase: for showcaseLength seconds the view eases round to
		// face the rider, holds, and eases back to where it was.
		private static float showcaseLength;

		// Ease time at each end of the showcase, and the dolly-in of the hold.
		private const float ShowcaseTurn = 0.4f;
		private const float ShowcaseDistance = 5f;

		// Pitch of the hold.
		private const float ShowcasePitch = 8f;

		// Cinematic close-ups: set by whoever drives the shot, blended on top
		// of the current view.
		private static float cineWeight;
		private static float cineYaw;
		private static float cinePitch, cineDistance, cineLift;

		// A close-up lapses unless it is fired again within a frame.
		private static int cineFrame = -10;

		private static float showcaseStart = -100f;

		public static void Showcase(float seconds) {
			showcaseStart = Time.unscaledTime;
			// Showcases shorter than 0.8 s are stretched to 0.8 so both 0.4 s eases fit.
			showcaseLength = Mathf.Max(seconds, 0.8f);
		}

		private static float ShowcaseWeight {
			get {
				float at = Time.unscaledTime - showcaseStart;
				if (at < 0 || at > showcaseLength) return 0f;
				// The showcase eases in and out over ShowcaseTurn seconds at each end. Example:
				// length 2, at 0.2 gives edge 0.5 and weight 0.5; at 1.0 edge clamps to 1.
				float edge = Mathf.Min(at, showcaseLength - at) / ShowcaseTurn;
				edge = Mathf.Clamp01(edge);
				return edge * edge * (3 - 2 * edge);
			}
		}
		private static float CinematicWeight {
			// A close-up stays live for the frame it was fired and the next one only, so the
			// driver must call Cinematic every frame to hold it.
			get { return (Time.frameCount - cineFrame) <= 1 ? cineWeight : 0f; }
		}

		public static void Cinematic(float weight, float yawFromFront, float pitch,
			float distance, float lift) {
			cineWeight = Mathf.Clamp01(weight);
			cineYaw = yawFromFront;
			cinePitch = pitch; cineDistance = distance; cineLift = lift;
			cineFrame = Time.frameCount;
		}

		// Yaw-flat basis for input/direction.
		public Vector3 FlatForward =>
			Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
		public Vector3 FlatRight =>
			Quaternion.Euler(0f, yaw, 0f) * Vector3.right;

		// Start the camera on a given heading so it doesn't sweep around.
		public void SetView(float newYaw, float newPitch) {
			yaw = newYaw;
			pitch = Mathf.Clamp(newPitch, minPitch, maxPitch);
			currentDistance = distance; // start at full distance, don't lerp from the old one
		}

		// Put the camera behind the target at the rest pitch and full distance.
		public void SnapBehindTarget() {
			if (target != null) yaw = target.eulerAngles.y;
			pitch = 20f;
			currentDistance = distance;
		}

		private void LateUpdate() {
			if (target == null) return;
			if (cam == null) cam = GetComponent<Camera>();

			// Showcase and close-up weights.
			float w = ShowcaseWeight;
			float cw = CinematicWeight;

			// Speed rush. A rider that left or was rebuilt reads null;
			// equality on UnityEngine.Object honors the engine's
			// destroyed-object null.
			if (riderOf != target) {
				// Caching by target avoids a GetComponent every frame; the lookup reruns only when
				// the target changes.
				riderOf = target;
				rider = target.GetComponent<PlayerController>();
			}
			float wanted = rider != null
				? rider.SpeedRush * (1f - w) * (1f - cw) : 0f; // no rush while showcasing or in a close-up
			// Rush rises at rate 3 per second and falls at 1.5, so the view widens quickly and
			// settles back slowly; the exponential form keeps this independent of frame rate.
			rush = Mathf.Lerp(rush, wanted, 1f - Mathf.Exp(-1.5f * (wanted > rush ? 2f : 1f) * Time.deltaTime));
			if (cam != null) {
				cam.fieldOfView = GameSettings.FieldOfView + speedFovKick * rush;
			}

			// Look and zoom are read only while the cursor is locked and no showcase or close-up
			// is running, so scripted views cannot be steered.
			if (Cursor.lockState == CursorLockMode.Locked && w <= 0f && cw <= 0f) {
				Vector2 look = GameInput.Look;
				yaw += look.x * sensitivity;
				pitch += (invertY || GameSettings.InvertY ? look.y : -look.y) * sensitivity;
				pitch = Mathf.Clamp(pitch, minPitch, maxPitch);

				distance = Mathf.Clamp(distance - GameInput.Zoom * zoomSensitivity * GameSettings.ZoomSpeed, minDistance, maxDistance);
			}

			// Showcase: the view swings round to face the rider, pitched lower
			// and closer. Look input above is frozen meanwhile.
			float baseYaw = yaw, basePitch = pitch, baseDist = distance + speedPullBack * rush;
			if (w > 0) {
				// Adding 180 to the target's heading puts the camera in front, facing the rider.
				baseYaw = Mathf.LerpAngle(yaw, target.eulerAngles.y + 180f, w);
				basePitch = Mathf.Lerp(pitch, ShowcasePitch, w);
				// The hold only ever moves closer: a follow distance below ShowcaseDistance is
				// kept as it is.
				baseDist = Mathf.Lerp(distance, Mathf.Min(distance, ShowcaseDistance), w);
			}
			float liftY = 0f;
			if (cw > 0) { // the close-up blends over whatever view is current
				baseYaw = Mathf.LerpAngle(baseYaw, target.eulerAngles.y + 180f + cineYaw, cw);
				basePitch = Mathf.Lerp(basePitch, cinePitch, cw);
				baseDist = Mathf.Lerp(baseDist, cineDistance, cw);
				liftY = cineLift * cw;
			}

			Quaternion rot = Quaternion.Euler(basePitch, baseYaw, 0f);
			Vector3 pivot = target.position + Vector3.up * (pivotHeight + liftY);
			Vector3 dir = rot * Vector3.back;

			// Pull in if something is between the pivot and the ideal spot
			// (all layers but Ignore Raycast).
			float desired = baseDist;
			// Bit 2 is Ignore Raycast; triggers are skipped so volumes never pull the camera in.
			if (Physics.SphereCast(pivot, collisionRadius, dir, out RaycastHit hit, desired, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
				// A hit nearer than minDistance still leaves the camera at minDistance, which may
				// sit inside the obstacle.
				desired = Mathf.Max(minDistance, hit.distance);
			}

			// Close instantly when blocked, ease back out when clear.
			currentDistance = desired < currentDistance
				? desired
				: Mathf.Lerp(currentDistance, desired, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));

			transform.SetPositionAndRotation(pivot + dir * currentDistance, rot);

			// Shake: a small noise rotation scaled by trauma squared, decaying.
			if (trauma > 0f) {
				// Squaring trauma keeps light hits subtle: trauma 0.5 gives a quarter of full
				// shake.
				float s = trauma * trauma;
				float tt = Time.unscaledTime * 25f;
				transform.rotation *= Quaternion.Euler(
					(Mathf.PerlinNoise(tt, 0f) - .5f) * 6f * s,
					(Mathf.PerlinNoise(0f, tt) - .5f) * 6f * s,
					(Mathf.PerlinNoise(tt, tt) - .5f) * 4f * s);
				// Trauma falls by 1.4 per second, so a full shake dies out in about 0.7 s.
				trauma = Mathf.Max(0f, trauma - Time.unscaledDeltaTime * 1.4f);
			}
		}
	}
}
