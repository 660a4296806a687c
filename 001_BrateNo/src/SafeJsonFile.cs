using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// File I/O for the save files the game writes itself (high scores, records, unlocks).
    /// A torn write or a botched edit must not wipe a player's history, so Save writes a
    /// temp file, swaps it in atomically, and keeps the previous good copy as a .bak.
    /// Load falls back to that .bak, and parks an unreadable file as a timestamped
    /// .corrupt-... copy instead of letting the next Save overwrite it. If we couldn't do
    /// that (locked, say), we don't save over it either.
    /// </summary>
    public static class SafeJsonFile
    {
        /// <summary>
        /// Runs on domain reload being off too, so paths held from an earlier play session do not
        /// block saves.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            held.Clear();
        }

        /// <summary>
        /// Paths whose unreadable file could not be moved aside; Save refuses to overwrite these
        /// for the rest of the session.
        /// </summary>
        static readonly HashSet<string> held = new HashSet<string>();

        /// <summary>Parsed file, or null if there was nothing there, or nothing readable.</summary>
        public static T Load<T>(string path, string tag) where T : class
        {
            if (TryRead<T>(path, tag, out T data, out bool stuck))
            {
                return data;
            }
            if (stuck)
            {
                // We couldn't put it aside, and JsonUtility ignores what it can't make sense
                // of, so parsing it and then saving would wipe the history.
                held.Add(path);
            }
            // The backup is tried even when the main file is held, so play can go on from the last
            // good copy.
            if (TryRead<T>(path + ".bak", tag, out data, out _))
            {
                Debug.LogWarning(tag + " restored " + path + " from its backup");
                return data;
            }
            return null;
        }

        public static void Save(string path, object data, string tag)
        {
            if (held.Contains(path))
            {
                Debug.LogWarning(tag + " not saving over " + path + ": it couldn't be read or moved aside");
                return;
            }
            // Writing to .tmp first means a failed write leaves the existing file untouched.
            string tmp = path + ".tmp";
            string backup = path + ".bak";
            try
            {
                File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
                // With no existing file there is nothing to back up, and File.Replace needs its
                // destination to exist.
                if (!File.Exists(path))
                {
                    File.Move(tmp, path);
                    return;
                }
                try
                {
                    // Swaps tmp into place and keeps the previous file as .bak in a single step.
                    File.Replace(tmp, path, backup);
                }
                catch (Exception)
                {
                    // Some filesystems can't replace in place: rotate by hand, then swap.
                    if (File.Exists(path))
                    {
                        File.Copy(path, backup, true);
                    }
                    // Backup is copied before the overwrite, so a failure part way leaves the old
                    // data in .bak.
                    File.Copy(tmp, path, true);
                    File.Delete(tmp);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(tag + " couldn't write " + path + ": " + e.Message);
            }
        }

        static bool TryRead<T>(string path, string tag, out T data, out bool stuck) where T : class
        {
            data = null;
            stuck = false;
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                // FromJson can throw or return null; both cases are treated as unreadable below.
                data = JsonUtility.FromJson<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogWarning(tag + " couldn't read " + path + ": " + e.Message);
            }
            if (data != null)
            {
                return true;
            }
            // Unreadable: keep it for the player to look at, and stop its name being reused.
            string aside = path + ".corrupt-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                File.Move(path, aside);
                Debug.LogWarning(tag + " moved unreadable " + path + " aside to " + aside);
            }
            catch (Exception e)
            {
                // Tells Load to block saves to this path, since the unreadable file is still
                // sitting there.
                stuck = true;
                Debug.LogWarning(tag + " couldn't move unreadable " + path + " aside: " + e.Message);
            }
            return false;
        }
    }
}
