using System;
using System.Collections;
using UnityEngine;

namespace BrateNo {
	/// <summary>Headless end-to-end check, enabled with `Bonk.exe -logFile out.log -smoketest`.
	/// Boots the game, starts a run with the first character, lets it play for a few seconds and exits 0,
	/// or exits 1 if an exception shows up in the log or the run never starts.</summary>
	public class SmokeTest : MonoBehaviour {
		const float MenuSeconds = 3f;
		const float RunSeconds = 20f;
		const float TimeoutSeconds = 90f;

		int exceptions;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void InstallIfRequested() {
			// Does nothing unless -smoketest is given, so normal launches are unaffected.
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "-smoketest") < 0) return;
			var go = new GameObject("Smoke Test");
			DontDestroyOnLoad(go);
			go.AddComponent<SmokeTest>();
		}

		void OnEnable() { Application.logMessageReceived += OnLog; }
		void OnDisable() { Application.logMessageReceived -= OnLog; }

		/// <summary>
		/// Only LogType.Exception counts; errors and assertions logged by other means do not fail
		/// the test.
		/// </summary>
		void OnLog(string message, string stackTrace, LogType type) {
			if (type == LogType.Exception) exceptions++;
		}

		IEnumerator Start() {
			Debug.Log("[" + "SmokeTest] Starting (" + BuildInfo.Label + ")");
			// One real-time deadline covers both waits, so boot and run start share the 90
			// seconds.
			float deadline = Time.realtimeSinceStartup + TimeoutSeconds;

			while (GameBootstrap.Instance == null) {
				if (Time.realtimeSinceStartup > deadline) { Finish("GameBootstrap never appeared"); yield break; }
				yield return null;
			}
			// Real time is used throughout so a paused or scaled time scale cannot stall the test.
			yield return new WaitForSecondsRealtime(MenuSeconds);

			Debug.Log("[" + "SmokeTest] Beginning a run as " + CharacterRoster.All[0].Name);
			GameBootstrap.Instance.BeginRun(CharacterRoster.All[0]);

			while (Player.Instance == null || GameManager.Instance == null) {
				if (Time.realtimeSinceStartup > deadline) { Finish("Run never started (no Player/GameManager)"); yield break; }
				yield return null;
			}

			yield return new WaitForSecondsRealtime(RunSeconds);
			Finish(null);
		}

		void Finish(string failure) {
			// A run that started but logged exceptions still fails; an explicit failure message
			// takes precedence.
			if (failure == null && exceptions > 0) failure = exceptions + " exception(s) logged";

			if (failure == null)
				Debug.Log("[" + "SmokeTest] PASSED (run time " + GameManager.Instance.RunTime.ToString("0.0") + "s)");
			else
				Debug.LogError("[" + "SmokeTest] FAILED: " + failure);

			// Exit code 0 or 1 lets a command-line caller read the result without parsing the log.
			Application.Quit(failure == null ? 0 : 1);
		}
	}
}
