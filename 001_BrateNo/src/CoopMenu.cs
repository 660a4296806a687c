/*
 * Draws the co-op menu with Unity's immediate-mode GUI, rebuilding every control on each Draw call
 * from static fields that persist between openings of the panel. Draw builds the styles once,
 * makes the current page follow the live CoopSession's phase, disables the page while a dialog
 * covers it, draws the page picked by `view`, and then draws at most one overlay dialog on top.
 * Pages change only by assigning `view`. Hosting, joining and leaving go through CoopSession's
 * static methods and the session instance, and the menu reacts to the session's Phase rather than
 * driving it. Open should run when the panel appears, and Back handles each back press by removing
 * one layer at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo;

/// <summary>
/// The co-op screens. Self-contained immediate-mode UI in the same look as the other mod menus,
/// one page at a time inside a single panel:
///
///   Home          name, then Host / Find a game / Join with a code
///   Host          settings
///   Browse        the combined online + LAN server list
///   Code          invite code or LAN address
///   In a room     lobby, picking, starting a run
/// </summary>
public static class CoopMenu
{
    /// <summary>
    /// Saved hero index read from PlayerPrefs, clamped into the roster's range. For example, a
    /// saved 9 with six heroes becomes 5. If that hero is not unlocked, the first hero whose
    /// progression entry is marked Starter is used, and 0 if there is none. The roster must not be
    /// empty, because index 0 is looked up after the clamp.
    /// </summary>
    public static int LastCharacter
    {
        get
        {
            CharacterDefinition[] roster = CharacterRoster.All;
            int saved = Mathf.Clamp(PlayerPrefs.GetInt("bonk.coop.hero", 0), 0, roster.Length - 1);
            if (Progression.Unlocked(roster[saved])) return saved;

            for (int i = 0; i < roster.Length; i++)
            {
                // The null-conditional means a hero with no progression entry never counts as a
                // starter.
                if (Progression.For(roster[i].Id)?.Starter == true) return i;
            }

            return 0;
        }
        // Any value is stored as given. The getter does the range and unlock checks when it reads.
        set => PlayerPrefs.SetInt("bonk.coop.hero", value);
    }

    /// <summary>Shown once Co-op is closed again, as soon as the panel is next open.</summary>
    public static string? PendingNotice { get; private set; }

    /// <summary>
    /// Only queues the text. Open moves it into the visible notice the next time the panel opens.
    /// </summary>
    public static void ShowNotice(string text) => PendingNotice = text;

    /// <summary>
    /// Sets up the panel each time it appears: reloads the name box from the saved name, shows a
    /// queued notice, picks the landing page, and starts the online listing the first time.
    /// </summary>
    public static void Open()
    {
        nameField = Coop.PlayerName;

        // The queued notice is moved over and cleared, so it is shown once. noticeAt gives the
        // fade in DrawNotice its start time.
        if (PendingNotice != null)
        {
            notice = PendingNotice;
            noticeAt = Time.unscaledTime;
            PendingNotice = null;
        }

        // Land in the room while a session is alive, otherwise at home, never on a stale page.
        CoopSession? session = CoopSession.Instance;
        // A Closed session still lands on Home. Draw then shows its error dialog over that page,
        // because the session object still exists.
        view = session != null && session.Phase != CoopSession.Stage.Closed ? View.Room
            : View.Home;

        // The online list starts loading the first time the panel opens.
        if (!warmedUp && OnlineBackends.Online is not null)
        {
            // The flag is set before the call, so this first browse is fired at most once while
            // the game runs. The returned task is not kept, and StartSearch launches its own
            // searches later.
            warmedUp = true;
            OnlineBackends.Online.BrowseAsync(Coop.VersionKey);
        }
    }

    /// <summary>True when the panel should close.</summary>
    public static bool Back()
    {
        // The click sounds on every press, including the one that closes the panel.
        Sfx.Play(SfxId.Click, 0.5f, 1f);

        // The join-password prompt goes first, and the listing it was for is forgotten, so a later
        // prompt starts clean.
        if (askPassword)
        {
            askPassword = false;
            pendingJoin = null;
            return false;
        }

        // Any notice is dismissed here, the short "Copied" toast included.
        if (notice is not null)
        {
            notice = null;
            return false;
        }

        CoopSession? session = CoopSession.Instance;

        if (session != null)
        {
            // A Closed session has already ended, so it is only disposed, not left.
            if (session.Phase == CoopSession.Stage.Closed)
            {
                session.Dispose();   // that was just the error screen
                view = View.Home;
                return false;
            }

            // Leave comes before Dispose, the same order used by the LEAVE and CANCEL buttons.
            session.Leave();
            session.Dispose();
            view = View.Home;
            return false;
        }

        // Any sub-page steps back to Home first, so two presses from Host close the panel.
        if (view != View.Home)
        {
            view = View.Home;
            return false;
        }

        // The name is committed before returning true, which tells the caller to close the panel.
        SaveName();
        return true;
    }

    /// <summary>
    /// Commits the typed name only when it is not blank, then reloads the box from Coop.PlayerName.
    /// A box holding only spaces therefore snaps back to the stored name.
    /// </summary>
    private static void SaveName()
    {
        if (!string.IsNullOrWhiteSpace(nameField)) Coop.PlayerName = nameField;
        nameField = Coop.PlayerName;
    }

    // =========================================================================================

    private static void EnsureStyles()
    {
        // All styles are built together, so a non-null `field` means the rest exist too. This must
        // run inside OnGUI because it reads GUI.skin.
        if (field is not null) return;

        field = new GUIStyle(GUI.skin.textField)
        {
            font = GameFonts.Body,
            fontSize = 26,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(14, 14, 6, 6),
        };
        // Clearing every background lets the gold strip that Field draws behind the box show
        // through.
        field.normal.background = field.focused.background = field.hover.background =
            field.active.background = null;
        field.normal.textColor = field.focused.textColor = field.hover.textColor = Color.white;

        header = GameFonts.Shout(new GUIStyle(UIKit.Label) { fontSize = 46, fontStyle = FontStyle.Bold });
        sub = new GUIStyle(UIKit.Label) { fontSize = 20, wordWrap = true };
        label = HudKit.Display(20);
        small = new GUIStyle(UIKit.Label) { fontSize = 18, wordWrap = true };
        rowName = new GUIStyle(UIKit.Label) { fontSize = 25, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
        rowInfo = new GUIStyle(UIKit.Label) { fontSize = 18, wordWrap = false, clipping = TextClipping.Clip };
        code = new GUIStyle(UIKit.Label) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
    }

    private static readonly Color Gold = new(1f, 0.85f, 0.35f);
    private static readonly Color Danger = new(1f, 0.5f, 0.45f);
    private static readonly Color Muted = new(0.8f, 0.72f, 0.6f);
    private static readonly Color Ok = new(0.55f, 1f, 0.6f);

    /// <summary>
    /// Keeps the colour and scales its alpha. Ok has alpha 1, so A(Ok, 0.85f) comes out at 0.85.
    /// </summary>
    private static Color A(Color c, float a) => new(c.r, c.g, c.b, c.a * a);

    // When the online backend did not come through, co-op is just the LAN. Refuse a null backend
    // up front instead of throwing on every action.
    private static IOnlineBackend? Online => OnlineBackends.Online;
    /// <summary>
    /// This only checks that a backend is present. A present backend can still report a Problem,
    /// which Home and Browse show.
    /// </summary>
    private static bool OnlineUsable => Online is not null;

    // =========================================================================================

    private enum View
    {
        /// <summary>
        /// One value per page, and Draw picks the drawing method from it.
        /// </summary>
        Home,
        Host,
        Browse,
        Code,
        Room,
    }

    /// <summary>
    /// The current page. It survives closing the panel, but Open resets it.
    /// </summary>
    private static View view = View.Home;

    // home
    private static string? nameField;

    // host settings
    private static string? hostName;
    /// <summary>
    /// The host settings are static, so they keep the last choices between visits to the Host page.
    /// </summary>
    private static string hostPassword = "";
    private static bool hostPublic = true;
    /// <summary>
    /// Player limit, set to 2, 3 or 4 by the buttons on the Host page.
    /// </summary>
    private static int hostMax = 4;
    /// <summary>
    /// Only matters when an online backend exists. Without one, hosting always uses LAN.
    /// </summary>
    private static bool preferLan;

    // join by code
    private static string codeField = "";
    /// <summary>
    /// Typed on the Code page and sent along with the code or address.
    /// </summary>
    private static string codePassword = "";

    // a joining password dialog
    private static string promptPassword = "";
    /// <summary>
    /// The locked listing that waits for a password. Pick sets it together with askPassword, and
    /// cancel, join or Back clear it.
    /// </summary>
    private static GameListing? pendingJoin;

    // the server list
    private static readonly List<GameListing> found = new();
    /// <summary>
    /// Both search tasks are null when no search is running or their results have already been
    /// taken.
    /// </summary>
    private static Task<List<GameListing>>? onlineSearch;
    private static Task<List<GameListing>>? lanSearch;
    /// <summary>
    /// How many listings the current search dropped for a version mismatch. StartSearch resets it.
    /// </summary>
    private static int hiddenOtherVersions;
    private static float searchedAt = -100f;
    private static bool warmedUp;
    private static Vector2 listScroll;

    // False while a dialog covers the page.
    private static bool pageEnabled = true;

    // popups
    private static string? notice;
    private static float noticeAt;
    /// <summary>
    /// True while the join-password dialog for pendingJoin is open.
    /// </summary>
    private static bool askPassword;

    private static GUIStyle? field;
    private static GUIStyle? header, sub, label, small, rowName, rowInfo, code;

    /// <summary>
    /// Called every GUI pass with the screen size. It returns true only when BACK is pressed on
    /// Home. The panel is min(1240, w - 80) wide, 860 tall and centred 100 from the top. At w =
    /// 1920 that gives width 1240 at x 340. At w = 1000 it gives 920 at x 40.
    /// </summary>
    public static bool Draw(float w, float h)
    {
        EnsureStyles();

        float panelW = Mathf.Min(1240f, w - 80f);
        const float panelH = 860f;
        Rect panel = new((w - panelW) * 0.5f, 100f, panelW, panelH);
        HudKit.Sheet(panel, Gold);

        CoopSession? session = CoopSession.Instance;

        // True once BACK is pressed on the home page.
        bool back = false;

        // The session comes to life (it connects a frame or two later), so the page has to follow
        // it on its own or it stays stuck on whatever the player was doing before.
        if (session != null && (session.Phase == CoopSession.Stage.Lobby || session.Phase == CoopSession.Stage.InRun))
        {
            // Lobby and InRun force the Room page, whatever page was showing.
            view = View.Room;
        }
        else if (session == null && view == View.Room)
        {
            // The session is gone, so a leftover Room page falls back to Home.
            view = View.Home;
        }

        // The session's own screens draw on top, so dim whatever is behind them.
        // The good-news notice leaves the page live, so a copied code can still be used.
        bool blocked = (notice is not null && !notice.StartsWith("Copied")) || askPassword || session != null
            && session.Phase != CoopSession.Stage.Lobby && session.Phase != CoopSession.Stage.InRun;

        // Disabled controls are greyed out and ignore input, but they are still drawn behind the
        // dialog.
        GUI.enabled = !blocked;
        pageEnabled = !blocked;

        switch (view)
        {
            case View.Home: back = DrawHome(panel); break;
            case View.Host: DrawHost(panel); break;
            case View.Browse: DrawBrowse(panel); break;
            case View.Code: DrawCode(panel); break;
            // Room is drawn only with a live session. The reset above normally makes sure of that.
            case View.Room: if (session != null) DrawRoom(panel, session); break;
        }

        // Re-enabled so the overlay dialogs below take input.
        GUI.enabled = true;

        // The session's own dialogs, on top of the page.
        if (session != null && session.Phase == CoopSession.Stage.Connecting)
        {
            // At most one overlay per frame. Session dialogs come first, so a queued notice or
            // password prompt waits until they are gone.
            DrawConnecting(w, h, session);
        }
        else if (session != null && session.Phase == CoopSession.Stage.NeedPassword)
        {
            DrawPasswordRetry(w, h, session);
        }
        else if (session != null && session.Phase == CoopSession.Stage.Closed)
        {
            DrawSessionError(w, h, session);
        }
        else if (askPassword)
        {
            DrawJoinPassword(w, h);
        }
        else if (notice is not null)
        {
            DrawNotice(w, h);
        }

        return back;
    }

    // =========================================================================================

    /// <summary>A page title and one line of explanation.</summary>
    private static void Header(Rect panel, string title, string line)
    {
        // The title and its explanation sit at fixed offsets inside the panel.
        HudKit.Letter(new Rect(panel.x + 40f, panel.y + 26f, panel.width - 80f, 60f), title, header!, Gold, 3f);
        if (!string.IsNullOrEmpty(line))
        {
            UIKit.Shadow(new Rect(panel.x + 42f, panel.y + 86f, panel.width - 84f, 30f), line, sub!, Muted);
        }
    }

    /// <summary>
    /// Draws the gold strip, names the control if asked, then a plain or masked box cut to `max`
    /// characters, with a faint placeholder while it is empty. Immediate-mode fields keep no state,
    /// so the caller must store the returned text, and null input is shown as empty.
    /// </summary>
    private static string Field(Rect r, string? text, int max, string placeholder, bool password = false, string? controlName = null)
    {
        HudKit.Strip(r, Gold);

        if (controlName is not null)
        {
            // The name must be set right before the control it belongs to, so that control can be
            // addressed by name.
            GUI.SetNextControlName(controlName);
        }

        string value = !password
            ? GUI.TextField(r, text ?? "", max, field!)
            : GUI.PasswordField(r, text ?? "", '*', max, field!);

        // The placeholder while the box is empty.
        if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(placeholder))
        {
            // The placeholder draws over the empty box at 30% white, in a style built fresh each
            // frame.
            GUI.Label(new Rect(r.x + 16f, r.y, r.width - 20f, r.height), placeholder,
                new GUIStyle(field!) { normal = { background = null, textColor = new Color(1f, 1f, 1f, 0.3f) } });
        }

        return value;
    }

    /// <summary>
    /// Upper-cases the text and draws it in a fixed 600-wide row, 1 px above y.
    /// </summary>
    private static void Label(float x, float y, string text) =>
        HudKit.Letter(new Rect(x, y - 1f, 600f, 26f), text.ToUpperInvariant(), label!, Muted, 1.5f);

    /// <summary>A choice between a few. Returns true when this one is picked.</summary>
    private static bool Choice(Rect r, string text, bool on, Color accent) =>
        UIKit.Button(r, text, on ? accent : new Color(0.55f, 0.52f, 0.5f), on);

    /// <summary>
    /// Lets Enter confirm the page's main button.
    /// </summary>
    private static bool EnterPressed()
    {
        // Enter confirms the page's main button.
        Event e = Event.current;

        if (e.type == EventType.KeyDown && e.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
        {
            // Use() consumes the key event, so a second check later in the same frame no longer
            // sees a KeyDown.
            e.Use();
            return true;
        }

        return false;
    }

    // =================================================================================================
    // The pages
    // =================================================================================================

    private static bool DrawHome(Rect panel)
    {
        // Home lays out the name box and three big choices, stepping y down a fixed amount after
        // each row.
        Header(panel, "CO-OP (BETA)", "Two to four players, one run, same version. Still in beta: expect rough edges.");

        float x = panel.x + 40f, y = panel.y + 140f;

        Label(x, y, "Your name");
        // Names are capped at 16 characters. Each non-blank edit is saved to Coop.PlayerName at
        // once, and a blank one only changes the box.
        string name = Field(new Rect(x, y + 28f, 420f, 54f), nameField, 16, placeholder: "Player");
        if (name != nameField)
        {
            nameField = name;
            if (!string.IsNullOrWhiteSpace(name)) Coop.PlayerName = name;
        }

        y += 120f;

        float w = Mathf.Min(720f, panel.width - 80f);

        if (BigButton(new Rect(x, y, w, 96f), "HOST A GAME",
            "Name it, add a password if you like, then invite friends or open it to anyone."))
        {
            SaveName();
            // The default "<name>'s game" is filled in only when no game name exists, so one typed
            // earlier is kept.
            hostName = string.IsNullOrEmpty(hostName) ? Coop.PlayerName + "'s game" : hostName;
            view = View.Host;
        }

        y += 112f;

        if (BigButton(new Rect(x, y, w, 96f), "FIND A GAME",
            "Public games on your version, online and on your network."))
        {
            SaveName();
            view = View.Browse;
            // Entering Browse always starts a fresh search, which empties the list first.
            StartSearch();
        }

        y += 112f;

        if (BigButton(new Rect(x, y, w, 96f), "JOIN WITH A CODE",
            "A friend's invite code, or the host's address on a LAN."))
        {
            SaveName();
            view = View.Code;
        }

        y += 130f;

        // Three cases: no online backend, a backend that reports a Problem, or a working backend.
        string onlineNote = !OnlineUsable
            ? "Online: not included in this build (LAN and direct IP still work)"
            : (Online!.Problem is not null
                ? "Online: " + Online.Problem
                : "Online: ready (lobbies and relay servers, no port forwarding)");

        UIKit.Shadow(new Rect(x, y, w, 26f), onlineNote, small!,
            OnlineUsable && Online!.Problem is null ? A(Ok, 0.85f) : A(Danger, 0.9f));

        // LAN is always reported ready, along with this machine's local address.
        UIKit.Shadow(new Rect(x, y + 28f, w, 26f), "LAN: ready (" + LanBackend.LocalAddress() + ")", small!, A(Ok, 0.85f));

        // This press is what Draw returns as `back`.
        return UIKit.Button(new Rect(panel.x + 40f, panel.yMax - 90f, 300f, 60f), "BACK", Gold);
    }

    /// <summary>One of the three big choices on Home.</summary>
    private static bool BigButton(Rect r, string title, string hint)
    {
        // The top 62% of the rect is the button and the hint fills the bottom 36%. For height 96
        // that is a 59.5-high button and a 34.6-high hint starting 61.4 down.
        bool pressed = UIKit.Button(new Rect(r.x, r.y, r.width, r.height * 0.62f), title, Gold);
        UIKit.Shadow(new Rect(r.x + 18f, r.y + r.height * 0.64f, r.width - 20f, r.height * 0.36f), hint, small!, Muted);
        return pressed;
    }

    // --- Host settings ------------------------------------------------------------------------

    private static void DrawHost(Rect panel)
    {
        Header(panel, "HOST A GAME", "You run the world; friends join you. Leave the password empty for an open game.");

        float x = panel.x + 40f, y = panel.y + 140f;
        float w = Mathf.Min(620f, panel.width - 80f);

        Label(x, y, "Game name");
        // Game names are capped at 40 characters here, the same limit passed to Coop.Clean when
        // the game is created.
        hostName = Field(new Rect(x, y + 28f, w, 54f), hostName, 40, "My game");

        y += 104f;

        Label(x, y, "Password (optional)");
        // The password is masked and capped at 32 characters. Left empty, it is sent as "".
        hostPassword = Field(new Rect(x, y + 28f, w, 54f), hostPassword!, 32, "No password", password: true);

        y += 110f;

        Label(x, y, "Who can find it");
        if (Choice(new Rect(x, y + 30f, 300f, 56f), "PUBLIC", hostPublic, Gold)) hostPublic = true;
        if (Choice(new Rect(x + 316f, y + 30f, 300f, 56f), "FRIENDS ONLY", !hostPublic, Gold)) hostPublic = false;

        UIKit.Shadow(new Rect(x, y + 92f, w + 300f, 26f),
            hostPublic ? "Listed in Find a Game, so anyone on your version can join. You also get an invite code."
                       : "Not listed. Only people you give the invite code to can join.",
            small!, Muted);

        y += 140f;

        Label(x, y, "Players");
        // Three buttons for 2, 3 and 4 players, placed at x offsets 0, 116 and 232.
        for (int n = 2; n <= 4; n++)
        {
            if (Choice(new Rect(x + (n - 2) * 116f, y + 30f, 100f, 56f), n.ToString(), hostMax == n, Gold))
            {
                hostMax = n;
            }
        }

        // With online available, LAN is only used when asked for.
        if (OnlineUsable)
        {
            // The network choice only appears when an online backend exists. Otherwise LAN is the
            // only option.
            Label(x + 380f, y, "Network");
            if (Choice(new Rect(x + 380f, y + 30f, 220f, 56f), "ONLINE", !preferLan, Gold)) preferLan = false;
            if (Choice(new Rect(x + 380f + 236f, y + 30f, 220f, 56f), "LAN ONLY", preferLan, Gold)) preferLan = true;
        }

        y += 120f;

        // A LAN game: say how friends find it.
        if (!OnlineUsable || preferLan)
        {
            // The LAN hint shows whenever the game will be hosted on LAN.
            UIKit.Shadow(new Rect(x, y, w + 400f, 50f),
                "LAN: friends on your network find it in Find a Game, or join with your address. Over the internet you'd need to forward UDP port 27777.",
                small!, Muted);
        }

        // The button or Enter both create the game. When the button is pressed, the || skips
        // EnterPressed, so the key is not consumed.
        bool create = UIKit.Button(new Rect(panel.xMax - 380f, panel.yMax - 90f, 340f, 60f), "CREATE GAME", Gold, true)
            || EnterPressed();

        // BACK is checked before the create step. Pressing it only changes the page.
        if (UIKit.Button(new Rect(panel.x + 40f, panel.yMax - 90f, 300f, 60f), "BACK", Gold)) view = View.Home;

        if (create)
        {
            // Coop.Clean gets the typed name, a 40 limit and the fallback "<player>'s game".
            string gameName = Coop.Clean(hostName, 40, Coop.PlayerName + "'s game");

            // Online is used only when it exists and LAN was not asked for. Otherwise the LAN
            // backend is used.
            IOnlineBackend? backend = OnlineUsable && !preferLan ? Online : OnlineBackends.Lan;

            CoopSession.Host(backend!, new HostSettings
            {
                Name = gameName,
                Password = hostPassword ?? "",
                Public = hostPublic,
                MaxPlayers = hostMax,
            });

            // The page moves to Room at once. Until the session reaches Lobby, Draw covers it with
            // the Connecting dialog and DrawRoom shows only the header.
            view = View.Room;
        }
    }

    // --- Browse -------------------------------------------------------------------------------

    private static void StartSearch()
    {
        // Old results and the hidden count go, so the list never mixes two searches.
        found.Clear();
        hiddenOtherVersions = 0;
        searchedAt = Time.unscaledTime;

        // LAN is always searched and online only when a backend exists. Any task still running
        // from an earlier search is replaced, and its results are never collected.
        lanSearch = OnlineBackends.Lan.BrowseAsync(Coop.VersionKey);
        onlineSearch = OnlineUsable ? Online!.BrowseAsync(Coop.VersionKey) : null;
    }

    /// <summary>
    /// True while either search task has not completed. It disables REFRESH and picks the
    /// empty-list message.
    /// </summary>
    private static bool Searching => (lanSearch is not null && !lanSearch.IsCompleted)
        || (onlineSearch is not null && !onlineSearch.IsCompleted);

    /// <summary>
    /// Polled each frame from DrawBrowse without waiting. Each task is collected once it completes.
    /// </summary>
    private static void CollectResults()
    {
        Take(ref onlineSearch);
        Take(ref lanSearch);
    }

    /// <summary>
    /// Does nothing until the task completes. A faulted, cancelled or null result adds nothing. The
    /// field is then nulled, so a result is never added twice.
    /// </summary>
    private static void Take(ref Task<List<GameListing>>? search)
    {
        if (search is null || !search.IsCompleted) return;

        if (!search.IsFaulted && !search.IsCanceled && search.Result is not null)
        {
            foreach (GameListing g in search.Result)
            {
                // A game on another version is not actually joinable, and showing it would only
                // produce a refusal when someone picks it. Count it instead, so a player who sees
                // an empty list understands why their friend's game is missing.
                if (g.Version != Coop.VersionKey) { hiddenOtherVersions++; continue; }
                found.Add(g);
            }
        }

        search = null;
    }

    private static void DrawBrowse(Rect panel)
    {
        CollectResults();

        Header(panel, "FIND A GAME", "Games on your exact version (" + Application.version + "). Locked games need a password.");

        float x = panel.x + 40f, y = panel.y + 136f;
        float w = panel.width - 80f;
        // The list well takes the panel height minus 256, which is 604 for the 860 panel.
        Rect list = new(x, y, w, panel.height - 136f - 120f);

        HudKit.Panel(list, HudKit.Well, border: 2.5f);

        if (found.Count == 0)
        {
            // The empty-list message tells a running search apart from one that found nothing.
            string none = Searching ? "Searching..."
                : "No open games right now.\nHost one, or ask a friend for their invite code.";

            if (!Searching && hiddenOtherVersions > 0)
            {
                // For example, 1 hidden game reads "1 game on other versions hidden." and 3 read
                // "3 games ...".
                none += $"\n({hiddenOtherVersions} game{(hiddenOtherVersions == 1 ? "" : "s")} on other versions hidden.)";
            }

            if (!Searching && OnlineUsable && Online!.Problem is not null)
            {
                none += "\nOnline: " + Online.Problem;
            }

            UIKit.Shadow(list, none, new GUIStyle(UIKit.Center) { fontSize = 24 }, Muted);
        }
        else
        {
            // Rows step 82 apart and are 76 tall, so 10 games make an 820-tall scroll area. The 24
            // trimmed off the width leaves room for the scrollbar.
            Rect content = new(0f, 0f, list.width - 24f, found.Count * 82f);
            listScroll = GUI.BeginScrollView(new Rect(list.x + 8f, list.y + 8f, list.width - 8f, list.height - 16f), listScroll, content);

            for (int i = 0; i < found.Count; i++)
            {
                GameListing g = found[i];
                // Row coordinates are relative to the scroll view, starting at 0, 0.
                if (Row(new Rect(0f, i * 82f, content.width, 76f), g)) Pick(g);
            }

            GUI.EndScrollView();
        }

        if (UIKit.Button(new Rect(panel.x + 40f, panel.yMax - 90f, 300f, 60f), "BACK", Gold)) view = View.Home;

        // REFRESH is off while a search runs or a dialog covers the page. Afterwards GUI.enabled
        // goes back to pageEnabled, not true.
        GUI.enabled = pageEnabled && !Searching;
        if (UIKit.Button(new Rect(panel.xMax - 340f, panel.yMax - 90f, 300f, 60f),
            Searching ? "SEARCHING..." : "REFRESH", Gold))
        {
            StartSearch();
        }

        GUI.enabled = pageEnabled;
    }

    private static bool Row(Rect r, GameListing g)
    {
        // Only a game that is neither running nor full can be picked. It also decides the
        // highlight and the stripe colour.
        bool joinable = !g.InProgress && !g.Full;

        // Show where the press will land.
        bool aimed = r.Contains(Event.current.mousePosition);

        Rect plate = HudKit.Panel(r, HudKit.Slab, border: 2.5f);
        if (aimed && joinable) UIKit.Fade(plate, UIKit.Side.Left, A(Gold, 0.22f));

        // A gold stripe down the left marks a joinable game, and grey marks one that is not.
        UIKit.Fill(new Rect(plate.x, plate.y, 5f, plate.height), joinable ? Gold : new Color(0.5f, 0.5f, 0.5f));
        UIKit.Fill(new Rect(plate.x + 5f, plate.y, 2f, plate.height), HudKit.Ink);

        UIKit.Shadow(new Rect(r.x + 18f, r.y + 6f, r.width * 0.55f, 34f), g.Name, rowName!,
            joinable ? Color.white : new Color(1f, 1f, 1f, 0.5f));

        UIKit.Shadow(new Rect(r.x + 18f, r.y + 40f, r.width * 0.6f, 28f),
            $"hosted by {g.Host}" + (string.IsNullOrEmpty(g.Status) ? "" : "  ·  " + g.Status), rowInfo!, Muted);

        // The player count turns red when the game is full.
        UIKit.Shadow(new Rect(r.xMax - 130f, r.y + 6f, 120f, 36f), $"{g.Players}/{g.MaxPlayers}",
            new GUIStyle(rowName!) { alignment = TextAnchor.MiddleRight }, g.Full ? Danger : Color.white);

        // Which backend the game is on.
        Tag(new Rect(r.xMax - 250f, r.y + 12f, 100f, 24f), g.Backend == "lan" ? "LAN" : "ONLINE", new Color(0.4f, 0.8f, 1f));

        float tagX = r.xMax - 360f;

        if (g.Locked) Tag(new Rect(tagX, r.y + 12f, 100f, 24f), "PASSWORD", Gold);

        // The in-progress tag takes the second line, and FULL shows only when the game is not also
        // running.
        if (g.InProgress) Tag(new Rect(r.xMax - 250f, r.y + 44f, 220f, 24f), "RUN IN PROGRESS", Danger);
        else if (g.Full) Tag(new Rect(r.xMax - 250f, r.y + 44f, 220f, 24f), "FULL", Danger);

        // The whole row is the button, so it can never fall out of step with its own drawing.
        return joinable && GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    // A small framed tag with a colour stripe down its left edge and the text inside it.
    private static void Tag(Rect r, string text, Color c)
    {
        Rect plate = HudKit.Panel(r, HudKit.Well, 2f, 1f);
        UIKit.Fill(new Rect(plate.x, plate.y, 3f, plate.height), c);

        // Font size is the smaller of 20 and 66% of the tag height. A height of 24 gives 16, and
        // 50 gives 20.
        GUIStyle style = HudKit.Display(Mathf.Min(20, Mathf.RoundToInt(r.height * 0.66f)), TextAnchor.MiddleCenter);

        ComicTheme.Label(new Rect(plate.x + 3f, plate.y - 1f, plate.width - 3f, plate.height),
            text, style, c);
    }

    /// <summary>
    /// Called when a row is pressed. A locked game opens the password dialog with an empty box. Any
    /// other game is joined straight away with an empty password.
    /// </summary>
    private static void Pick(GameListing g)
    {
        Sfx.Play(SfxId.Confirm, 0.6f, 1f);

        if (g.Locked)
        {
            pendingJoin = g;
            promptPassword = "";
            askPassword = true;
            return;
        }

        JoinListing(g, "");
    }

    private static void JoinListing(GameListing g, string password)
    {
        // The backend is looked up by the listing's Backend name. A listing whose backend is
        // missing gets a notice instead of a join.
        IOnlineBackend? backend = OnlineBackends.Get(g.Backend);

        if (backend is null)
        {
            Notice("That kind of game isn't available in this build.");
            return;
        }

        // The page moves to Room. Draw then follows the session's phase, showing Connecting, a
        // password retry or an error.
        CoopSession.Join(backend, g, password);
        view = View.Room;
    }

    // --- Join with a code ---------------------------------------------------------------------

    private static void DrawCode(Rect panel)
    {
        Header(panel, "JOIN WITH A CODE",
            "Online games have a short invite code. On a LAN, type the host's address instead."
        );

        float x = panel.x + 40f, y = panel.y + 150f;
        float w = Mathf.Min(560f, panel.width - 80f);

        Label(x, y, "Invite code or address");
        // Codes and addresses are capped at 64 characters. The control name lets it be addressed
        // by name.
        codeField = Field(new Rect(x, y + 28f, w, 64f), codeField!, 64, "ABC123  or  192.168.1.20", controlName: "coopcode");

        y += 120f;

        Label(x, y, "Password (if it has one)");
        // This password is sent with the code. A wrong one comes back as the session's
        // NeedPassword phase.
        codePassword = Field(new Rect(x, y + 28f, w, 54f), codePassword!, 32, "", password: true);

        y += 110f;

        // Show what the typed text will be taken for.
        string text = (codeField ?? "").Trim();
        // This one test decides whether the trimmed text goes to the LAN backend or to online.
        bool likelyAddress = LanBackend.LooksLikeAddress(text);

        // The hint shows only once something has been typed, naming the route the text will take.
        if (text.Length > 0)
        {
            UIKit.Shadow(new Rect(x, y, w + 400f, 26f),
                likelyAddress ? "Joining over the LAN / direct IP."
                    : (OnlineUsable ? "Joining an online game." : "Online play isn't in this build: use the host's address."),
                small!, Muted);
        }

        bool join = UIKit.Button(new Rect(panel.xMax - 340f, panel.yMax - 90f, 300f, 60f), "JOIN", Gold, true)
            || EnterPressed();

        if (UIKit.Button(new Rect(panel.x + 40f, panel.yMax - 90f, 300f, 60f), "BACK", Gold)) view = View.Home;

        // Joining needs non-empty text after trimming, and the trimmed text is what is sent.
        if (join && text.Length > 0)
        {
            // Without an online backend, even a code is sent to LAN.
            IOnlineBackend? backend = likelyAddress || !OnlineUsable ? OnlineBackends.Lan : Online!;
            CoopSession.JoinCode(backend!, text, codePassword ?? "");
            view = View.Room;
        }
    }

    // --- The room -----------------------------------------------------------------------------

    private static void DrawRoom(Rect panel, CoopSession s)
    {
        // Outside the lobby, for example while connecting or during a run, the page shows only a
        // header. The session's dialogs or the run itself cover the rest.
        if (s.Phase != CoopSession.Stage.Lobby)
        {
            // Outside the lobby the page shows only the game's name.
            Header(panel, s.ServerName.Length > 0 ? s.ServerName.ToUpperInvariant() : "CO-OP", "");
            return;
        }

        // Builds a line such as "LAN · Friends only · Password · 2/4 players".
        string kind = (s.BackendName == "LAN" ? "LAN" : "Online")
            + " · " + (s.Public ? "Public" : "Friends only")
            + (s.HasPassword ? " · Password" : "")
            + $" · {s.PlayerCount}/{s.MaxPlayers} players";

        Header(panel, s.ServerName.ToUpperInvariant(), kind);

        float x = panel.x + 40f, y = panel.y + 132f;

        // The invite code, front and centre and copyable.
        Rect codeBox = new(x, y, panel.width - 80f, 74f);
        HudKit.Strip(codeBox, Gold);

        // A LAN session shows its address in the code box where an online one shows its invite
        // code.
        bool lanHosted = s.BackendName == "LAN";

        HudKit.Letter(new Rect(codeBox.x + 18f, codeBox.y, 260f, codeBox.height), lanHosted ? "ADDRESS" : "INVITE CODE", label!, Muted, 1.5f);

        // "..." stands in until the session has a code.
        string codeText = string.IsNullOrEmpty(s.InviteCode) ? "..." : s.InviteCode;
        ComicTheme.Fit(code!, codeText, 430f, 40, 22);

        UIKit.Shadow(new Rect(codeBox.x + 200f, codeBox.y, 520f, codeBox.height), codeText, code!, Gold);

        // With a 1240 panel the box is 1160 wide, so this hint is 340 wide and ends just before
        // the COPY button, which starts 1000 in.
        UIKit.Shadow(new Rect(codeBox.x + 640f, codeBox.y, codeBox.width - 820f, codeBox.height),
            lanHosted ? "Friends on your network: CO-OP > Join with a code" : "Friends: CO-OP > Join with a code", small!, Muted);

        // COPY only appears once a code exists. Its notice starts with "Copied", so it shows as
        // the short toast and the page stays usable.
        if (!string.IsNullOrEmpty(s.InviteCode) && UIKit.Button(new Rect(codeBox.xMax - 160f, codeBox.y + 12f, 144f, 50f), "COPY", Gold))
        {
            GUIUtility.systemCopyBuffer = s.InviteCode;
            Notice("Copied " + s.InviteCode + " to the clipboard.");
        }

        y += 96f;

        // Players, one row per seat.
        float rowW = 470f;
        Label(x, y, "Players");

        // One row per seat up to MaxPlayers, filled in list order. Seats past the joined players
        // read "Waiting for a player...".
        for (int i = 0; i < s.MaxPlayers; i++)
        {
            Rect r = new(x, y + 30f + i * 84f, rowW, 76f);
            CoopPlayer? p = i < s.Players.Count ? s.Players[i] : null;
            Rect plate = HudKit.Panel(r, p is not null ? HudKit.Slab : HudKit.Well, 2.5f);

            if (p is null)
            {
                UIKit.Shadow(new Rect(r.x + 20f, r.y, r.width, r.height), "Waiting for a player...", rowInfo!, new Color(1f, 1f, 1f, 0.3f));
                continue;
            }

            UIKit.Fill(new Rect(plate.x, plate.y, 6f, plate.height), p.Color);
            UIKit.Fill(new Rect(plate.x + 6f, plate.y, 2f, plate.height), HudKit.Ink);

            // Id 0 is taken to be the host, here and in the ready check below.
            string who = p.Name + (p.Local ? " (you)" : "") + (p.Id == 0 ? "  HOST" : "");
            UIKit.Shadow(new Rect(r.x + 20f, r.y + 6f, r.width - 140f, 34f), who, rowName!, p.Color);

            UIKit.Shadow(new Rect(r.x + 20f, r.y + 40f, r.width - 140f, 28f),
                p.Definition.Name + (p.PingMs >= 0 && !p.Local ? $"  ·  {p.PingMs} ms" : ""), rowInfo!, Muted);

            bool ready = p.Ready || p.Id == 0;   // the host is ready by definition
            Tag(new Rect(r.xMax - 120f, r.y + 10f, 104f, 26f), ready ? "READY" : "PICKING", ready ? Ok : Muted);

            // The host gets KICK on every row but its own, and clients get none.
            if (s.IsHost && !p.Local)
            {
                if (UIKit.Button(new Rect(r.xMax - 120f, r.y + 42f, 104f, 28f), "KICK", Danger)) s.Kick(p.Id);
            }
        }

        // Your own hero.
        CoopPlayer? me = s.LocalPlayer;
        float peopleRight = x + rowW + 30f;

        Label(peopleRight, y, "Your hero");

        int tiles = 4;
        // Four columns with 8 gaps. With panel x 340 and width 1240, the tiles start at 880 and
        // end at 1540, so each is (660 - 24) / 4 = 159 wide.
        float tileW = ((panel.xMax - 40f) - peopleRight - (tiles - 1) * 8f) / tiles;
        float tileH = 46f;

        CharacterDefinition[] roster = CharacterRoster.All;

        // A ready client cannot change hero until it un-readies. The host is never locked.
        bool locked = me is not null && me.Ready && !s.IsHost;

        for (int n = 0; n < roster.Length; n++)
        {
            // Heroes fill the grid left to right, four per row: column n % 4, row n / 4.
            Rect r = new(peopleRight + (n % 4) * (tileW + 8f), y + 30f + (n / 4) * (tileH + 8f), tileW, tileH);
            bool on = me is not null && me.Character == n;

            bool available = Progression.Unlocked(roster[n]);

            GUI.enabled = pageEnabled && !locked && available;
            // Picking a hero sends the choice with ready set to false. Locked heroes are disabled,
            // and GUI.enabled is put back to pageEnabled for the next tile.
            if (UIKit.Button(r, available ? roster[n].Name.ToUpperInvariant() : "LOCKED", available ? roster[n].Accent : new Color(0.4f, 0.4f, 0.4f), on)) s.SetLocalChoice(n, false);
            GUI.enabled = pageEnabled;
        }

        // Under the tiles, the picked hero's name and title.
        if (me is not null)
        {
            CharacterDefinition who = me.Definition;
            // (Length + 3) / 4 rounds the row count up. Six heroes make 2 rows, so the line sits
            // at y + 30 + 108 + 6.
            float info = y + 30f + ((roster.Length + 3) / 4) * (tileH + 8f) + 6f;
            UIKit.Shadow(new Rect(peopleRight, info, panel.xMax - 40f - peopleRight, 30f), who.Name + ": " + who.Title, rowInfo!, who.Accent);
        }

        // Difficulty: the host's single choice, copied to every client.
        float diffY = panel.yMax - 170f;

        Label(x, diffY - 6f, "Difficulty");

        // Three levels, cast from 0 to 2. The host gets buttons, and a client sees only a tag for
        // the level in use.
        for (int i = 0; i < 3; i++)
        {
            DifficultyLevel d = (DifficultyLevel)i;
            Difficulty.Profile p = Difficulty.Get(d);
            Rect r = new(x + i * 160f, diffY + 22f, 148f, 50f);

            if (s.IsHost)
            {
                if (Choice(r, p.Name.ToUpperInvariant(), s.RunDifficulty == d, p.Color)) s.SetDifficulty(d);
            }
            else if (s.RunDifficulty == d)
            {
                Tag(r, p.Name.ToUpperInvariant(), p.Color);
            }
        }

        // Whether Esc from one machine freezes everyone. The host's call.
        float pauseX = peopleRight;

        Label(pauseX, diffY - 6f, "Team pause");

        // The same rect holds the host's ON button or the client's tag.
        Rect on1 = new(pauseX, diffY + 22f, 120f, 50f);

        if (s.IsHost)
        {
            if (Choice(on1, "ON", s.TeamPause, Gold)) s.SetTeamPause(true);
            if (Choice(new Rect(pauseX + 132f, diffY + 22f, 120f, 50f), "OFF", !s.TeamPause, Gold)) s.SetTeamPause(false);
        }
        else
        {
            Tag(on1, s.TeamPause ? "ON" : "OFF", s.TeamPause ? Gold : Muted);
        }

        // The hint uses what is left to the right of the two buttons. With the panel at 340 and
        // 1240 wide that is 1540 - 1148 = 392. At 160 or less the hint is hidden.
        float hintW = (panel.xMax - 40f) - (pauseX + 268f);

        if (hintW > 160f)
        {
            UIKit.Shadow(new Rect(pauseX + 268f, diffY + 22f, hintW, 50f),
                s.TeamPause ? "Esc pauses the run for everyone" : "Esc only opens your own menu",
                small!, Muted);
        }

        // After Leave and Dispose, the return keeps the code below from touching the disposed
        // session.
        if (UIKit.Button(new Rect(panel.x + 40f, panel.yMax - 90f, 300f, 60f), "LEAVE", Danger))
        {
            s.Leave();
            s.Dispose();
            view = View.Home;
            return;
        }

        // Starting is the host's choice, and it is refused until everyone is ready.
        Rect action = new(panel.xMax - 380f, panel.yMax - 90f, 340f, 60f);

        if (s.IsHost)
        {
            // START RUN stays off until AllReady is true, and it is also off while a dialog covers
            // the page.
            bool ready = s.AllReady;
            GUI.enabled = pageEnabled && ready;

            if (UIKit.Button(action, "START RUN", Gold, highlighted: ready))
            {
                Sfx.Play(SfxId.Confirm, 0.8f, 0.8f);
                s.StartRun();
            }

            GUI.enabled = pageEnabled;

            if (!ready)
            {
                UIKit.Shadow(new Rect(action.x - 400f, action.y, 390f, action.height), "Waiting for everyone to ready up",
                    new GUIStyle(small!) { alignment = TextAnchor.MiddleRight }, Muted);
            }
            else if (s.PlayerCount == 1)
            {
                // The host is warned that nobody can join once a run has started.
                UIKit.Shadow(new Rect(action.x - 400f, action.y, 390f, action.height), "Starting alone? Friends can't join once it's begun.",
                    new GUIStyle(small!) { alignment = TextAnchor.MiddleRight }, Muted);
            }
        }
        else if (me is not null)
        {
            if (UIKit.Button(action, me.Ready ? "NOT READY" : "READY", me.Ready ? Muted : Gold, highlighted: !me.Ready))
            {
                // Toggles readiness and keeps the current hero.
                s.SetLocalChoice(me.Character, !me.Ready);
            }

            UIKit.Shadow(new Rect(action.x - 400f, action.y, 390f, action.height), me.Ready ? "Waiting for the host to start" : "Pick a hero, then ready up",
                new GUIStyle(small!) { alignment = TextAnchor.MiddleRight }, Muted);
        }
    }

    // =========================================================================================

    /// <summary>The common frame for a session screen that takes over the page.</summary>
    private static Rect Dialog(float w, float h, float dw, float dh)
    {
        // Dims the whole screen to 55% black, then centres a dw by dh sheet and returns its rect
        // for the content.
        UIKit.Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.55f));
        Rect dialog = new((w - dw) * 0.5f, (h - dh) * 0.5f, dw, dh);
        HudKit.Sheet(dialog, Gold);
        return dialog;
    }

    private static void DrawConnecting(float w, float h, CoopSession s)
    {
        Rect dialog = Dialog(w, h, 700f, 260f);

        // Cycles 1 to 3 dots, changing every half second. At t = 1.2, (int)(2.4) % 3 = 2, so 3
        // dots are shown.
        string dots = new('.', 1 + (int)(Time.unscaledTime * 2f) % 3);

        HudKit.Letter(new Rect(dialog.x, dialog.y + 40f, dialog.width, 60f),
            (s.IsHost ? "OPENING" : "CONNECTING") + dots, UIKit.Big, Gold, 2.5f);

        // The session's own status text goes under the title.
        UIKit.Shadow(new Rect(dialog.x + 30f, dialog.y + 100f, dialog.width - 60f, 40f), s.Notice, UIKit.Center, Muted);

        // Cancelling leaves and disposes the session, the same as LEAVE in the room.
        if (UIKit.Button(new Rect(dialog.x + (dialog.width - 260f) * 0.5f, dialog.yMax - 84f, 260f, 56f), "CANCEL", Danger))
        {
            s.Leave();
            s.Dispose();
            view = View.Home;
        }
    }

    private static void DrawPasswordRetry(float w, float h, CoopSession s)
    {
        Rect dialog = Dialog(w, h, 700f, 330f);

        HudKit.Letter(new Rect(dialog.x, dialog.y + 30f, dialog.width, 50f), "PASSWORD", UIKit.Big, Gold, 2.5f);

        // The session's error message is shown when it has one, for example after a wrong
        // password.
        UIKit.Shadow(new Rect(dialog.x + 30f, dialog.y + 84f, dialog.width - 60f, 30f), s.Error ?? "This game needs a password.", UIKit.Center, Muted);

        // This box shares promptPassword with the join-password dialog, so text left there can
        // carry over.
        promptPassword = Field(new Rect(dialog.x + 60f, dialog.y + 130f, dialog.width - 120f, 56f), promptPassword!, 32, "", password: true);

        bool join = UIKit.Button(new Rect(dialog.xMax - 300f, dialog.yMax - 84f, 260f, 56f), "JOIN", Gold, true)
            || EnterPressed();

        if (UIKit.Button(new Rect(dialog.x + 40f, dialog.yMax - 84f, 260f, 56f), "CANCEL", Danger))
        {
            s.Leave();
            s.Dispose();
            view = View.Home;
            return;
        }

        // The retry is sent only when cancel was not pressed in the same frame.
        if (join) s.RetryPassword(promptPassword ?? "");
    }

    private static void DrawJoinPassword(float w, float h)
    {
        Rect dialog = Dialog(w, h, 700f, 330f);

        HudKit.Letter(new Rect(dialog.x, dialog.y + 30f, dialog.width, 50f), "PASSWORD", UIKit.Big, Gold, 2.5f);

        UIKit.Shadow(new Rect(dialog.x + 30f, dialog.y + 84f, dialog.width - 60f, 30f),
            pendingJoin is not null ? pendingJoin.Name + " needs a password." : "", UIKit.Center, Muted);

        GUI.enabled = true;   // the entry lives on this dialog
        promptPassword = Field(new Rect(dialog.x + 60f, dialog.y + 130f, dialog.width - 120f, 56f), promptPassword!, 32, "", password: true);

        bool join = UIKit.Button(new Rect(dialog.xMax - 300f, dialog.yMax - 84f, 260f, 56f), "JOIN", Gold, true)
            || EnterPressed();

        if (UIKit.Button(new Rect(dialog.x + 40f, dialog.yMax - 84f, 260f, 56f), "CANCEL", Danger))
        {
            // Cancel only closes the prompt. No session has been started yet.
            askPassword = false;
            pendingJoin = null;
            return;
        }

        if (join && pendingJoin is not null)
        {
            // The prompt state is cleared before joining, so a "not available" notice from
            // JoinListing can be shown next frame.
            askPassword = false;
            GameListing g = pendingJoin;
            pendingJoin = null;
            JoinListing(g, promptPassword ?? "");
        }
    }

    private static void DrawSessionError(float w, float h, CoopSession s)
    {
        // Shown while a Closed session still exists, with the session's error or a default line.
        Rect dialog = Dialog(w, h, 760f, 300f);

        HudKit.Letter(new Rect(dialog.x, dialog.y + 30f, dialog.width, 50f), "NO DICE", UIKit.Big, Danger, 2.5f);

        UIKit.Shadow(new Rect(dialog.x + 40f, dialog.y + 90f, dialog.width - 80f, 110f), s.Error ?? "The game closed.",
            new GUIStyle(UIKit.Center) { fontSize = 22 }, Color.white);

        if (UIKit.Button(new Rect(dialog.x + (dialog.width - 260f) * 0.5f, dialog.yMax - 84f, 260f, 56f), "OK", Gold, true) || EnterPressed())
        {
            // The session has already ended, so OK or Enter only disposes it.
            s.Dispose();
            view = View.Home;
        }
    }

    // --- Notices ------------------------------------------------------------------------------

    private static void Notice(string text)
    {
        // Sets the visible notice and its start time. A text starting with "Copied" becomes the
        // fading toast.
        notice = text;
        noticeAt = Time.unscaledTime;
    }

    private static void DrawNotice(float w, float h)
    {
        // A notice that times out does so on its own.
        if (notice!.StartsWith("Copied"))
        {
            // A "Copied" toast lasts 2 seconds and fades as 1 - age / 2. At 0.5 s it is 75%
            // opaque, and after 2 s it is cleared.
            float age = Time.unscaledTime - noticeAt;

            if (age > 2f)
            {
                notice = null;
                return;
            }

            // The toast sits 170 above the bottom edge, with no dimming behind it.
            Rect card = new((w - 600f) * 0.5f, h - 170f, 600f, 54f);
            HudKit.Panel(card, HudKit.Slab, border: 3f, a: 1f - age / 2f);
            UIKit.Shadow(card, notice, UIKit.Center, A(Ok, 1f - age / 2f));
            return;
        }

        // Any other notice is a modal dialog that stays until OK or Enter.
        Rect dialog = Dialog(w, h, 760f, 300f);

        HudKit.Letter(new Rect(dialog.x, dialog.y + 30f, dialog.width, 50f), "CO-OP", UIKit.Big, Gold, 2.5f);

        UIKit.Shadow(new Rect(dialog.x + 40f, dialog.y + 90f, dialog.width - 80f, 110f), notice,
            new GUIStyle(UIKit.Center) { fontSize = 22 }, Color.white);

        // The panel hides its page, but these buttons are separate controls.
        GUI.enabled = true;

        // Clearing the notice un-blocks the page on the next frame.
        if (UIKit.Button(new Rect(dialog.x + (dialog.width - 260f) * 0.5f, dialog.yMax - 84f, 260f, 56f), "OK", Gold, true) || EnterPressed())
        {
            notice = null;
        }
    }
}
