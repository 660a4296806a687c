using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The ESC-menu entry into reporting a bug.
    ///
    /// It opens the report form in the browser with the build prefilled, and shows the build and
    /// the log file's path so the player can copy them. Nothing is sent from the game itself: the
    /// only channel is the platform's URL opener.
    /// </summary>
    public static class BugReport
    {
        /// <summary>
        /// Where this game's reports go: empty until there is a form, which leaves the panel inert.
        /// </summary>
        public const string FormUrl = "";
        /// <summary>
        /// The form's query field that receives the build label.
        /// </summary>
        public const string BuildField = "";

        public static bool Ready => FormUrl.Length > 0;
        public static bool PanelOpen { get; set; }

        /// <summary>
        /// The prefilled link the panel opens: the build goes into its field, so a report always says
        /// which build it hit. Query-escaped, so an unexpected build name can't break the URL.
        /// </summary>
        public static string FormLink
        {
            get
            {
                if (FormUrl.Length == 0) return "";
                // With no query yet, a '?' is added. With an existing query, '&' is added. With a
                // URL already ending in either, nothing is added.
                string separator = FormUrl.EndsWith("?") || FormUrl.EndsWith("&") ? ""
                    : FormUrl.IndexOf('?') >= 0 ? "&" : "?";
                return FormUrl + separator + Uri.EscapeDataString(BuildField) + "=" + Uri.EscapeDataString(BuildInfo.Label);
            }
        }

        /// <summary>
        /// Empty when Unity has no path to give — the panel then says there's no log, which is true.
        /// </summary>
        public static string LogPath => Application.consoleLogPath ?? "";

        public static void Open()
        {
            PanelOpen = true;
            OpenForm();
        }

        /// <summary>
        /// Opens the form without changing the panel, which is what asking twice means.
        /// </summary>
        public static void OpenForm()
        {
            if (!Ready) return;
            UnityEngine.Debug.Log($"[BugReport] Opened the bug report form ({BuildInfo.Label})");
            Application.OpenURL(FormLink);
        }

        /// <summary>
        /// Opens the log's folder in Explorer, selecting the log when it exists, and falls back to
        /// the platform's URL opener when Explorer can't be started.
        /// </summary>
        public static void OpenLogFolder()
        {
            string path = LogPath;
            string dir = path.Length > 0 ? Path.GetDirectoryName(path) : null;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                // The path is quoted so spaces survive. /select highlights the log itself in its
                // folder.
                Process.Start("explorer.exe", File.Exists(path) ? $"/select,\"{path}\"" : $"\"{dir}\"");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[BugReport] Couldn't open Explorer: {e.Message}");
                // Converts the folder to a file: URI so the platform opener can handle it.
                Application.OpenURL(new Uri(dir).AbsoluteUri);
            }
        }

        /// <summary>
        /// Start far in the past so the buttons read COPY at launch, even though unscaledTime
        /// begins at 0.
        /// </summary>
        private static float copiedBuildAt = -10f;
        private static float copiedLogAt = -10f;

        private static void Copy(string text, ref float at)
        {
            GUIUtility.systemCopyBuffer = text;
            at = Time.unscaledTime;
        }

        private static string CopyLabel(float at) => Time.unscaledTime - at < 1.5f ? "COPIED!" : "COPY";

        private static readonly Color Accent = HudKit.Gold;
        private static readonly Color Faint = new Color(1f, 1f, 1f, 0.55f);

        /// <summary>
        /// A labelled readout, its text shrunk until it fits the strip.
        /// </summary>
        private static void Row(Rect name, Rect value, string label, string text)
        {
            // Drawing only; the row has no input to handle.
            if (Event.current.type != EventType.Repaint) return;
            HudKit.Letter(name, label, HudKit.Display(26, TextAnchor.MiddleLeft), HudKit.Dim, 2f);
            var inner = HudKit.Strip(value, Accent);
            float room = inner.width - 30f;
            int size = 21;
            while (size > 12 && HudKit.Width(text, HudKit.Body(size, TextAnchor.MiddleLeft, false)) > room) size--;
            UIKit.Shadow(new Rect(inner.x + 16f, inner.y, room, inner.height), text, HudKit.Body(size, TextAnchor.MiddleLeft, false), HudKit.Paper);
        }

        /// <summary>
        /// The ESC menu's Report panel.
        /// Returns true when it closed itself (the BACK button).
        /// </summary>
        public static bool DrawPanel(float w, float h)
        {
            float width = Mathf.Min(1100f, w - 40f);
            float height = 470f;
            var panel = new Rect(Mathf.Round((w - width) * 0.5f), Mathf.Round((h - height) * 0.5f), width, height);
            float left = panel.x + 40f;
            float inner = width - 80f;
            var sans = HudKit.Body(18, TextAnchor.MiddleLeft, false);

            if (Event.current.type == EventType.Repaint)
            {
                HudKit.Sheet(panel, Accent);
                HudKit.Letter(new Rect(left, panel.y + 14f, 600f, 70f), "REPORT A BUG", HudKit.Display(60, TextAnchor.MiddleLeft), Accent, 3f);
                UIKit.KeyHint(panel.xMax - 14f - UIKit.KeyHintWidth(30f, "Esc", "Close", sans), panel.y + 36f, 30f, "Esc", "Close", sans, Faint);
                UIKit.Shadow(new Rect(left, panel.y + 96f, inner, 64f),
                    "The bug report form just opened in your browser. Say what happened and what you were doing, give the build below, and attach Player.log if you can: it shows what went wrong.",
                    HudKit.Body(21, TextAnchor.UpperLeft), HudKit.Paper);
            }

            { // The build — the number a report is worth nothing without.
                float buttonW = 170f;
                float nameW = 150f;
                float valueX = left + nameW;
                float valueW = inner - nameW - buttonW - 16f;
                float y = panel.y + 180f;
                Row(new Rect(left, y, nameW, 56f), new Rect(valueX, y, valueW, 56f), "BUILD", BuildInfo.Label);
                if (UIKit.Button(new Rect(left + inner - buttonW, y, buttonW, 56f), CopyLabel(copiedBuildAt), Accent)) Copy(BuildInfo.Label, ref copiedBuildAt);
            }
            // The incoming enabled state is kept, so the panel never enables controls a caller
            // disabled.
            bool was = GUI.enabled;
            { // The log — where it is, and that sending it is the sender's call.
                float buttonW = 170f;
                float nameW = 150f;
                float valueX = left + nameW;
                float valueW = inner - nameW - buttonW - 16f;
                string path = LogPath;
                float y = panel.y + 180f + 74f;
                Row(new Rect(left, y, nameW, 56f), new Rect(valueX, y, valueW, 56f), "LOG FILE",
                    path.Length > 0 ? path : "No log file this run");

                // With no log path the COPY button is disabled. The setting also carries over to
                // OPEN LOG FOLDER below.
                GUI.enabled = was && path.Length > 0;
                if (UIKit.Button(new Rect(left + inner - buttonW, y, buttonW, 56f), CopyLabel(copiedLogAt), Accent)) Copy(path, ref copiedLogAt);

                if (Event.current.type == EventType.Repaint)
                    UIKit.Shadow(new Rect(valueX, y + 56f + 4f, valueW + buttonW + 16f, 30f),
                        "Restarting the game replaces it. After a crash, attach Player-prev.log from the same folder.",
                        HudKit.Body(17, TextAnchor.MiddleLeft, false), Faint);
            }
            { // Actions — open the log's folder (only when there is a log), open the form again, go back.

                float gap = 20f;
                float buttonW = 300f;
                float buttonH = 58f;
                float y = panel.yMax - 86f;

                if (UIKit.Button(new Rect(left, y, buttonW, buttonH), "OPEN LOG FOLDER", Accent)) OpenLogFolder();

                // Restored before OPEN FORM AGAIN and BACK, which must work whether or not there
                // is a log.
                GUI.enabled = was;
                if (UIKit.Button(new Rect(left + buttonW + gap, y, buttonW, buttonH), "OPEN FORM AGAIN", Accent)) OpenForm();

                bool closed = UIKit.Button(new Rect(left + inner - buttonW, y, buttonW, buttonH), "BACK", Accent, false, "Esc");
                if (closed) PanelOpen = false;
                return closed;
            }
        }
    }
}
