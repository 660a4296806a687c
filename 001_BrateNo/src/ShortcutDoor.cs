/*
 * Each frame it checks whether the player is standing near the door on the side openFrom points
 * to, and if so opens it once. Opening unblocks the footprint for the horde, reports to CoopWorld,
 * plays a grind and shows a banner. The door then rises and is hidden.
 */
using System.Collections;
using UnityEngine;

namespace BrateNo
{
    // A heavy door that slides up when the player stands at it.
    // While shut, its footprint is fenced off from the horde.
    public class ShortcutDoor : MonoBehaviour
    {
        public Transform door;
        [Tooltip("Points from the door toward the side it is unbarred from.")]
        public Vector3 openFrom = Vector3.forward;
        public float radius = 6f;
        public float raise = 9f;
        [Tooltip("The floor the door closes off (blocked for the horde while shut).")]
        public Bounds footprint;
        public string where = "The way back is open.";

        public bool IsOpen { get; private set; }

        void Update()
        {
            // Stops checking once the door is open, when there is no player, or while time is
            // paused.
            if (IsOpen || Player.Instance == null || Time.deltaTime <= 0f) return;
            Vector3 toPlayer = Player.Instance.Position - transform.position;
            if (Mathf.Abs(toPlayer.y) > 4f) return;
            if (toPlayer.x * toPlayer.x + toPlayer.z * toPlayer.z > radius * radius) return;
            toPlayer.y = 0f;
            // Uses the flat offset without normalising it, so with a unit openFrom the player must
            // stand at least 0.5 units out along it.
            if (Vector3.Dot(toPlayer, openFrom) < 0.5f) return; // come up to the far side to open it
            Open();
        }

        public void Open()
        {
            // Repeat calls do nothing, so the effects fire only once.
            if (IsOpen) return;
            IsOpen = true;
            CoopWorld.DoorOpened(this);
            OpenStageDirector.Block(footprint, false);
            Stingers.Play(StingerId.Grind, 0.6f, 0.9f, AudioBus.Effects);
            if (StageDirector.Current != null) StageDirector.Current.ShowBanner("A SHORTCUT OPENS", where);
            StartCoroutine(Raise());
        }

        IEnumerator Raise()
        {
            if (door == null) yield break;
            Vector3 from = door.position;
            Vector3 to = from + Vector3.up * raise;
            // The door rises over about 1.6 seconds, easing in by t squared with a slight shake,
            // then is deactivated.
            for (float t = 0f; t < 1f; t += Time.deltaTime / 1.6f)
            {
                door.position = Vector3.Lerp(from, to, t * t) + Random.insideUnitSphere * 0.04f;
                yield return null;
            }
            door.gameObject.SetActive(false);
        }
    }
}
