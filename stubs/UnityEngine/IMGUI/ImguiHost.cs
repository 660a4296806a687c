// Stand-in: the player's side of IMGUI and the input devices. Not Unity API.
// Owner: the IMGUI/input area (IMGUI/, InputSystem/). The player loop (Runtime/) calls these.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class ImguiHost
    {
        // At start: interactive (no -batchmode) creates Keyboard.current/Mouse.current and reads device commands from stdin.
        internal static void Start(bool interactive) { }
        // Once a frame, before Update: apply queued device commands, update key and button states.
        internal static void BeginFrame() { }
        // Once a frame after LateUpdate (not under -batchmode): the OnGUI passes (Layout, input events, Repaint) over
        // the enabled behaviours that declare OnGUI, in the order given; Messages.Send(b, "OnGUI") for each.
        internal static void RunOnGUI(List<Behaviour> behaviours) { }
    }
}
