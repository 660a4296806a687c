using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

namespace BrateNo {
	/// <summary>
	/// Tours every area and saves a screenshot of each. `Bonk.exe -logFile tour.log -leveltour` starts a run,
	/// opens the way to each area, places the player and camera at a fixed overlook of it and writes one PNG
	/// per area into the user's data folder (or the folder given after `-tourout`), plus a tour.txt log with
	/// the player's position, zone and frame rate at each stop.</summary>
	public class LevelTour : MonoBehaviour {
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			// Only runs when -leveltour is on the command line; otherwise no tour object is
			// created at all.
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "-leveltour") < 0) return;
			var go = new GameObject("Level Tour");
			var tour = go.AddComponent<LevelTour>();
			int i = Array.IndexOf(Environment.GetCommandLineArgs(), "-tourout");
			// A trailing -tourout with no path after it falls back to the default folder instead
			// of reading past the argument list.
			tour.outDir = i >= 0 && i + 1 < Environment.GetCommandLineArgs().Length
				? Environment.GetCommandLineArgs()[i + 1]
				: Path.Combine(Application.persistentDataPath, "LevelTour");
			// Must survive the scene change BeginRun triggers, or the coroutine would stop partway
			// through the tour.
			DontDestroyOnLoad(go);
		}

		string outDir;

		struct View {
			public string name;
			public int zone;
			public Vector3 pos;
			public Vector3 target;
		}

		/// <summary>
		/// Order matters: zones are unsealed cumulatively as the loop walks this list, so later
		/// views rely on gates opened for earlier ones.
		/// </summary>
		static readonly View[] Views = new View[] {
			//         name                            zone         position                    target
			V("01-gallows-road",                 0,  0,0, 2,     0,4, 60),
			V("02-gallows",                      0,  -20,0, 28,   -30,3, 38),
			V("03-stone-circle",                 0,  44,0, 30,    58,2, 40),
			V("04-gibbet-spur",                  0,  88,0, 21,    114,4, 17),
			V("05-moat-and-gatehouse",           0,  0,0, 48,     0,9, 80),
			V("05a-ashwick",                     0, -15,0, -180, 0,3, -140),
			V("05b-pyre-field",                  0,  55,0, -104, 72,2, -92),
			V("05c-black-mere",                  0, -76,-2.5f, -116, -92,0, -128),
			V("05d-hangmans-crown",              0, 126,12, -183,  60,6, 0),
			V("05e-pilgrims-leap",               0, 150,0, -30,  40,12, 130),
			V("05f-quarry",                      0, -100,-5, -214, -100,2, -190),
			V("05g-last-company",                0, 42,0, -205,  42,1, -220),
			V("06-bailey",                       1,  0,0, 92,     0,4, 140),
			V("07-well-seal",                    1,  -14,0, 120,  0,6, 134),
			V("08-wall-walk",                    5,  -48,10, 112, -48,11, 170),
			V("09-breach",                       2,  -72,0, 140,  -48,3, 140),
			V("10-graveyard",                    2,  -96,0, 74,   -110,5, 150),
			V("10a-graveyard-terraces",          2,  -62,0, 120,  -124,6, 176),
			V("11-sinkhole",                     2,  -112,0, 66,  -124,-6, 88),
			V("12-royal-mausoleum",              2,  -96,1.5f, 168, -96,12, 200),
			V("12a-antechamber",                 2,  -96,4, 202.5f, -96,1, 214),
			V("13-catacombs",                    3,  -124,-10, 100, -124,-8, 140),
			V("14-pit",                          3,  -96,-10, 232, -96,-8, 246),
			V("15-undercroft",                   3,  -10,-10, 226, -10,-8, 250),
			V("16-cistern",                      3,  0,-10, 152,   0,-8, 134),
			V("17-great-hall",                   4,  0,0, 192,    0,5, 236),
			V("18-gallery",                      4,  0,10, 252,   0,4, 208),
			V("19-bastion",                      5,  47,10, 96,   62,11, 112),
			V("20-watchtower",                   5,  47,10, 200, 68,22, 222),
			V("21-walled-door",                  4,  0,0, 234,    0,4, 250),
			V("22-demon-gate-door",              3,  -42,-10, 136,-42,-7, 127),
			V("23-demon-stair",                  6,  -20,-20, 95,  0,-24, 95),
			V("24-demon-gate",                   6,  0,-25.5f,106, 0,-20, 152),
		};
		static View V(string name, int zone, float x, float y, float z, float tx, float ty, float tz) =>
			new View { name = name, zone = zone, pos = new Vector3(x, y, z), target = new Vector3(tx, ty, tz) };

		IEnumerator Start() {
			// Created before any waiting so a bad output path fails at once rather than after the
			// whole tour.
			Directory.CreateDirectory(outDir);
			while (GameBootstrap.Instance == null) yield return null;
			yield return new WaitForSeconds(1.0f);
			// Only starts a run if none is active; reuses an existing player otherwise.
			if (Player.Instance == null) GameBootstrap.Instance.BeginRun(CharacterRoster.All[0]);
			while (Player.Instance == null || StageDirector.Current == null) yield return null;
			yield return new WaitForSeconds(1.0f);

			var player = Player.Instance;
			// The player stands among live enemies at every stop and must not die mid-tour.
			player.Health.Invulnerable = true;
			// Nor wait on a card nobody picks: a level-up or a contract's pack takes the rarest
			// quietly (this run only).
			GameSettings.AutoPickRarest = GameSettings.QuietAutoPick = true;
			var cam = Camera.main != null ? Camera.main.GetComponent<ThirdPersonCamera>() : null;
			var spawner = UnityEngine.Object.FindAnyObjectByType<EnemySpawner>();
			var log = new StringBuilder();

			foreach (var v in Views) {
				// Open stages: break the guardian seals when touring the boss zone...
				var dir = StageDirector.Current;
				if (dir is OpenStageDirector open) {                       // unseal this zone's guardian gate
					if (v.zone == open.bossZone)
						while (open.SealsRemaining > 0) open.BreakSeal();
				} else {
					// ...otherwise open every walled gate behind us (quota-0 zones need no breaking).
					while (dir.UnlockedZone < v.zone && dir.zones[dir.UnlockedZone].killQuota > 0)
						dir.BreakSeal();
				}
				// No wandering hordes in a photo; a small fixed group is placed once the view has settled.
				if (spawner != null) spawner.enabled = false;
				// Clears enemies left over from the previous stop so they never appear in the next
				// photo.
				EnemySpawner.DespawnAll();

				var look = v.target - v.pos;
				// Yaw from the horizontal look vector: e.g. look (0, 4, 58) gives Atan2(0, 58) = 0
				// degrees, facing +z.
				float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
				// Raised 1.2 units so the teleport lands above the ground rather than inside it.
				player.Controller.Teleport(v.pos + Vector3.up * 1.2f, yaw);
				// Pitch leans down from 14 degrees by 0.6 of the target's elevation angle; a
				// target 4 up over 58 away (about 3.9 degrees) gives roughly 11.6.
				if (cam != null) cam.SetView(yaw, 14f - Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg * 0.6f);
				yield return new WaitForSeconds(3.0f);   // chunk streams in + particles settle
				if (spawner != null) {
					// Four enemies fanned across 54 degrees (offsets -27, -9, 9, 27) at 8, 10, 12
					// and 14 units ahead.
					for (int i = 0; i < 4; i++) {
						var p = v.pos + Quaternion.Euler(0f, yaw + (i - 1.5f) * 18f, 0f)
							* Vector3.forward * (8f + i * 2f);
						// Points with no ground found are skipped, so a stop can show fewer than
						// four enemies.
						if (World.TryGround(p, v.pos.y, out var y))
							spawner.Spawn(spawner.enemyTypes[i % spawner.enemyTypes.Count], new Vector3(p.x, y, p.z), false, false);
					}
				}
				yield return new WaitForSeconds(0.4f);
				// Reapplied after spawning in case the camera drifted during the settle wait.
				if (cam != null) cam.SetView(yaw, 14f - Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg * 0.6f);
				// Capture must wait for end of frame so the screenshot contains the fully rendered
				// view.
				yield return new WaitForEndOfFrame();
				ScreenCapture.CaptureScreenshot(Path.Combine(outDir, v.name + ".png"));
				// Max guards against a zero smoothed delta, which would otherwise divide by zero.
				log.AppendLine($"{v.name}: player at {player.Position}, zone {dir.ZoneIndexAt(player.Position)} ({dir.PlayerZone.name}), fps {1f / Mathf.Max(0.0001f, Time.smoothDeltaTime):0}");
				yield return null;
				yield return null;
			}
			File.WriteAllText(Path.Combine(outDir, "tour.txt"), log.ToString());
			// CaptureScreenshot writes asynchronously, so quitting at once could lose the last
			// image.
			yield return new WaitForSeconds(1.0f);   // let the last screenshot hit disk
			Application.Quit();
		}
	}
}
