/*
 * Runs the player hero's comic speech bubble. A static ticker watches the run for moments worth a
 * remark, picks a line from a table kept per kit, plays the matching recorded clip if one exists,
 * and draws the bubble over the head. Tick is called each frame with the game manager. It
 * subscribes to Enemy.Killed once, resets everything when run time goes backwards, and every 0.2 s
 * has Scan turn game state into cues. Fire applies each cue's cooldown, chance and urgency, then
 * either shows the line at once through Show or parks it as pending. Show sets the timing fields
 * that Animate and Draw read later, and NewRun clears all of this shared static state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// All state is static, so there is only ever one bubble and one speaking voice, tied to
    /// Player.Instance.
    /// </summary>
    public static class HeroChatter
    {
        /// <summary>
        /// Settings for one cue, read through Rules by cue number. Priority decides whether an
        /// urgent cue may replace the one already pending. Cooldown is the number of seconds after
        /// a Show before the cue may fire again. Chance is compared against Random.value, and
        /// Urgent lets the cue use the shorter gap and wait in the pending slot.
        /// </summary>
        private readonly struct Rule
        {
            public readonly int Priority;
            public readonly float Cooldown;
            public readonly float Chance;
            public readonly bool Urgent;

            public Rule(int priority, float cooldown, float chance, bool urgent)
            {
                Priority = priority;
                Cooldown = cooldown;
                Chance = chance;
                Urgent = urgent;
            }
        }

        /// <summary>
        /// The numeric order is load-bearing: it indexes each kit's rows in Lines, the Rules array,
        /// readyAt and lastPick. A new cue must therefore go before Count and get a row and a rule
        /// at the same position. Count doubles as the "nothing pending" marker.
        /// </summary>
        public enum Cue
        {
            Start,
            Streak,
            Boss,
            BossDown,
            Dragon,
            Hunted,
            Hurt,
            Build,
            GoldRush,
            Idle,
            Count
        }

        /// <summary>
        /// A fight already remarked on. The Life value is stored with the enemy, so the same object
        /// coming back with a different Life counts as a new meeting.
        /// </summary>
        private struct Met
        {
            public Enemy Enemy;
            public int Life;
        }

        /// <summary>
        /// Resources subfolder; each kit's clips are loaded from VoicesFolder/&lt;kit id&gt;.
        /// </summary>
        public const string VoicesFolder = "Voices";

        // Lines per kit id, one row per cue.
        private static readonly Dictionary<string, string[][]> Lines = new Dictionary<string, string[][]>
        {
            ["ropeboy"] = new[]
            {
                new[] { "Fear not, citizens! Rope Boy is HERE!", "This looks like a job for... me. Specifically.", "Da-da-DAAA! ...That's my theme. I made it." },
                new[] { "Justice is TANGLED, villains!", "Physics degree: PAYING OFF! ...It's online.", "Behold the power of ROPE!" },
                new[] { "Your reign ends at the end of my rope!", "I trained all weekend for this. ...Mostly.", "Okay. Big one. Stay calm. Stay CALM." },
                new[] { "Another villain, bagged and tagged!", "Somebody write that down! ...Anybody?", "Did everyone see that? Please say yes." },
                new[] { "Okay. The rope won't reach that.", "Nobody said there'd be a DRAGON!" },
                new[] { "I was striking a POSE!", "A hero never stands still! ...Noted." },
                new[] { "Just a flesh wound! A big one!", "The mask is load-bearing, guys!", "Ow! ...Heroes don't cry. That's mask sweat." },
                new[] { "My final form! Probably!", "Rope Boy 2.0. Patent pending.", "I'm basically a REAL superhero now!" },
                new[] { "Wait. Crime-fighting PAYS?", "Finally! A superhero SALARY!", "I can afford a SECOND rope!" },
                new[] { "Note to self: get a cape. A ROPE cape.", "My receipt is tingling.", "Is it brooding if nobody's watching?" }
            },
            ["drunkunc"] = new[]
            {
                new[] { "Where's the party at? ...Oh.", "Who invited the skeletons?" },
                new[] { "I meant to do that. All of that.", "Unc's still got it, baby!", "Who's throwing bottles? Oh. Me!" },
                new[] { "Hey big guy. Want a cold one?", "I could take you. I could take ANYONE." },
                new[] { "That's why you don't mess with Unc.", "Tell your mom I said hi." },
                new[] { "Nope. Laying off the sauce.", "Is that a... yeah. That's a dragon." },
                new[] { "I'm not loitering, I'm resting my eyes!", "Alright, alright, I'm walkin'!" },
                new[] { "I'm fine! I'm fine. Where am I?", "Just need a little... lie down." },
                new[] { "Look at me now, Linda!", "No idea what I just did. Love it." },
                new[] { "Drinks are on me! Literally!", "Unc's makin' it RAIN!" },
                new[] { "Did I leave the grill on?", "Back in my day, monsters had manners.", "This cooler's getting light." }
            },
            ["major"] = new[]
            {
                new[] { "Mission: everything. Budget: none.", "Rules of engagement? Yes.", "Radio check. ...Command? ...Solo it is." },
                new[] { "Overkill? Never heard of her.", "Witnesses: zero.", "I am SO getting a medal for this." },
                new[] { "Big target. BIGGER guns.", "At last. Something worth the ammo.", "Requesting backup. ...Hello? ...Typical." },
                new[] { "Target neutralized. Extremely.", "Was that overkill? Good.", "Put it on my tab, Command." },
                new[] { "Requesting air support. Oh. That IS the air.", "Command, we have a size problem.", "Nobody briefed me on DRAGONS!" },
                new[] { "Tactical pause! It was TACTICAL!", "I wasn't camping! I was GUARDING!" },
                new[] { "Suit integrity: duct tape.", "The tiny fan can't take much more!", "MEDIC! ...We don't have medics." },
                new[] { "Upgrade approved. By me.", "Now THAT'S a requisition.", "New toys! Do NOT tell accounting." },
                new[] { "Ammo budget: UNLOCKED.", "Finally. Defense spending.", "Payday! Buy MORE guns!" },
                new[] { "Too quiet. Shooting something just in case.", "Suit smells like... hot pennies.", "Somebody fix this fan.", "This sticker says DO NOT. Do not WHAT?" }
            },
            ["trashwizard"] = new[]
            {
                new[] { "Tremble! For I am... mostly garbage!", "The curb calls. I answer!" },
                new[] { "Behold! The arcane art of RECYCLING!", "One man's trash is your DOOM!", "Bin night, fools!" },
                new[] { "Face the might of the LANDFILL!", "My power is drawn from your rubbish!" },
                new[] { "Sorted. Into the correct bin.", "Taken out. Like the trash!" },
                new[] { "Ah. A worthy familiar.", "I did NOT summon that. I think." },
                new[] { "A wizard is never idle! He PONDERS!", "Fine! I shall drift majestically!" },
                new[] { "My robe! My only robe!", "Even wizards need a nap..." },
                new[] { "My power GROWS! Like mold!", "Ascended! From curb to cosmos!" },
                new[] { "Gold! The rarest junk of all!", "Treasure! REAL treasure!" },
                new[] { "These lights were half off.", "I sense... a raccoon.", "Is it bin day? Feels like bin day." }
            },
            ["lunchlady"] = new[]
            {
                new[] { "Line up. No cutting.", "Today's special: whatever you are." },
                new[] { "SECONDS, ANYONE?", "Clean your plates!", "One scoop each. NO more!" },
                new[] { "Oh, you're a BIG eater.", "You'll eat it and you'll LIKE it." },
                new[] { "Kitchen's closed, sweetie.", "Bus your own tray." },
                new[] { "Who's cooking without a permit?", "Nobody grills in MY kitchen." },
                new[] { "Thirty years on my feet, mister!", "Fine! I'll do my rounds!" },
                new[] { "My hairnet's slipping...", "I need my five minutes. Union rules." },
                new[] { "Chef's special. Don't ask what's in it.", "New menu! Still mystery meat." },
                new[] { "Lunch money! Hand it over!", "Finally, a raise!" },
                new[] { "Nobody touches the meatloaf.", "This ladle's seen things.", "Who took my tray?" }
            },
            ["janitor"] = new[]
            {
                new[] { "Another night, another mess.", "Clocked in. Unfortunately." },
                new[] { "I JUST mopped there.", "Watch your step!", "Caution: wet floor. Told ya." },
                new[] { "You're gonna track mud everywhere.", "That's a big mess. That's MY mess." },
                new[] { "Somebody ELSE is cleaning that up.", "And stay off my floors." },
                new[] { "Who's scrubbing scorch marks? Me.", "That's above my pay grade. Literally." },
                new[] { "Can't a guy take a break?", "Okay, okay. Back to work." },
                new[] { "I'm not paid enough for this.", "I'm just the JANITOR!" },
                new[] { "Employee of the month. Finally.", "Industrial strength." },
                new[] { "Overtime, baby!", "Finders keepers." },
                new[] { "This song slaps.", "Six more hours.", "Who keeps leaving bones everywhere?" }
            },
            ["repoman"] = new[]
            {
                new[] { "Let's see who's overdue tonight.", "Got a list. You're on it." },
                new[] { "Nothing personal.", "Paid in full.", "Late fees apply." },
                new[] { "You missed a few payments, pal.", "Says here you owe EVERYTHING." },
                new[] { "Account closed.", "Pleasure doing business." },
                new[] { "That's not on my list. Not touching it.", "Way over my credit limit." },
                new[] { "Alright, I'm moving. Don't hike the rate.", "I don't wait around. Usually." },
                new[] { "This job doesn't pay enough.", "Adding this to your tab." },
                new[] { "Upgraded the truck.", "Collector's edition." },
                new[] { "Collections are UP.", "Interest. Sweet, sweet interest." },
                new[] { "Somebody owes me a sandwich.", "The paperwork never ends.", "Never repo'd a ghost before." }
            },
            ["insomniac"] = new[]
            {
                new[] { "Day four? Five?", "Is this a dream? Please be a dream." },
                new[] { "Was that me? Or IT?", "I didn't do that. It did.", "Keep moving. Keep moving." },
                new[] { "That's not the thing. Right? RIGHT?", "Oh good. A bigger nightmare." },
                new[] { "Can I sleep now? No? Okay.", "One down. It's still behind me." },
                new[] { "I've had this dream. It ends badly.", "Okay. NOW I'm awake." },
                new[] { "If I stop, it catches up!", "I KNOW. I'm going!" },
                new[] { "So... tired...", "Need... coffee..." },
                new[] { "I feel worse. Stronger. Worse.", "It's getting bigger. Good? Good." },
                new[] { "Money buys sleep, right?", "Mattress fund!" },
                new[] { "Don't look behind me.", "Is it night? It's always night.", "I can hear it breathing." }
            },
            ["exterminator"] = new[]
            {
                new[] { "Brochure said 'a few rats'.", "Gonna need a bigger quote." },
                new[] { "And STAY dead!", "Infestation: handled.", "PEST CONTROL!" },
                new[] { "That's not in the manual.", "Gonna need the big can." },
                new[] { "Billing extra for that one.", "Pest-free! For now." },
                new[] { "Nope. That's an animal control call.", "My spray won't touch that." },
                new[] { "I'm assessing the site!", "Fine, I'll sweep the perimeter." },
                new[] { "Mask's cracked. That's bad, right?", "Workers' comp, here I come." },
                new[] { "New formula. Not approved.", "Stronger stuff. Probably illegal." },
                new[] { "Hazard pay!", "Finally, the overtime!" },
                new[] { "Something's nesting in the tank.", "Smells like rats. BIG rats.", "Hear that chittering?" }
            },
            ["clown"] = new[]
            {
                new[] { "Where's the birthday kid?", "Who's ready to PARTY?" },
                new[] { "Pop goes the weasel!", "Make a wish!", "Party favors for EVERYBODY!" },
                new[] { "Oh! Is it YOUR birthday?", "You look like you need a balloon." },
                new[] { "Party's over, big guy.", "Thanks for coming! Take some cake." },
                new[] { "Is that a balloon? That's not a balloon.", "Blow out the candles... WAIT." },
                new[] { "The show must go on! Okay!", "Can't stop the party!" },
                new[] { "Honk... honk...", "Nobody laughs when the clown's hurt..." },
                new[] { "Ta-daaa!", "My greatest trick yet!" },
                new[] { "Tips! Somebody TIPPED!", "I'm getting PAID for this?" },
                new[] { "Still booked. Still showing up.", "Anyone want a balloon dog?", "The balloons never run out. Never." }
            },
            ["fisherman"] = new[]
            {
                new[] { "Good night for a bite.", "Something's biting tonight." },
                new[] { "Hook, line and sinker!", "What a haul!", "Reel 'em in!" },
                new[] { "Now THAT'S a catch.", "Hooked bigger. Not much bigger." },
                new[] { "Gonna need a bigger creel.", "Mount that one on the wall." },
                new[] { "That's the one that got away.", "Seen bigger at sea. ...No I haven't." },
                new[] { "Patience is a fisherman's virtue!", "Fine. I'll find another spot." },
                new[] { "Taking on water...", "Weathered worse storms. Barely." },
                new[] { "New tackle!", "The sea provides." },
                new[] { "Gold doubloons!", "Sunken treasure!" },
                new[] { "Something in the creel's looking at me.", "Tide's turning.", "Arr. ...Sorry. Habit." }
            },
            ["crossingguard"] = new[]
            {
                new[] { "Single file, everyone.", "Forty years. Never lost one." },
                new[] { "Wait. For. The. Signal.", "Should've STOPPED!", "Look both ways!" },
                new[] { "Hold it right there, mister.", "No running in the zone!" },
                new[] { "And THAT'S jaywalking.", "Ticket's in the mail." },
                new[] { "No flying in a school zone!", "STOP! ...It didn't stop." },
                new[] { "I'm on my break!", "Alright, keep it moving. Me too." },
                new[] { "My hip...", "Forty years, and THIS is how?" },
                new[] { "Promoted! Head of traffic!", "Hi-vis to the max!" },
                new[] { "Pension came through!", "My retirement fund!" },
                new[] { "Kids these days. Dead kids these days.", "Back in '82 we had a stoplight.", "Nobody runs my crossing." }
            },
            ["beekeeper"] = new[]
            {
                new[] { "Bzzz.", "Bzz bzz bzz." },
                new[] { "BZZZZZZ!", "Bzz! Bzz! BZZ!", "bzzBZZbzz!" },
                new[] { "...Bzz.", "BZZZZZZZZ." },
                new[] { "Bzzzz!", "bzz bzz BZZ!" },
                new[] { "BZZ?!", "...bzz." },
                new[] { "Bzz! Bzz!", "BZZ BZZ BZZ." },
                new[] { "bzz...", "bz." },
                new[] { "BZZZ BZZ BZZZZ!", "Bzzzzzzzzzz!" },
                new[] { "Bzz? ...Honey?", "HONEY!" },
                new[] { "bzz.", "Bzzzz.", "Bz bz bzz bz." }
            },
            ["photographer"] = new[]
            {
                new[] { "Say cheese.", "Let's get some exclusives." },
                new[] { "Front page!", "Hold still! ...Not you.", "That's a keeper!" },
                new[] { "Now THAT'S a cover shot.", "Smile, ugly." },
                new[] { "Got it. Exclusive.", "Hold the presses!" },
                new[] { "I'm gonna need a wider lens.", "Nobody's gonna believe this." },
                new[] { "I'm framing the shot!", "Okay, okay. New angle." },
                new[] { "Seeing spots. Not the flash ones.", "Out of focus..." },
                new[] { "New lens!", "Brighter flash. MUCH brighter." },
                new[] { "Royalties!", "Sold the rights!" },
                new[] { "There's someone in every shot.", "Who's that behind me in this one?", "Out of film. Again." }
            },
            ["gravedigger"] = new[]
            {
                new[] { "Business has never been better.", "Plenty of room. For now." },
                new[] { "Next!", "Plenty of room!", "Dig, dig, dig." },
                new[] { "Gonna need a bigger hole.", "I'll dig yours extra deep." },
                new[] { "Rest in pieces.", "Bury it with the others." },
                new[] { "Ain't got a hole that big.", "That one digs its own graves." },
                new[] { "Can't dig if I don't stand still!", "Fine. New plot." },
                new[] { "Not my turn yet.", "Save me a spot..." },
                new[] { "New shovel. Sharper.", "Business is booming." },
                new[] { "The dead pay well.", "Grave goods!" },
                new[] { "Lovely evening for it.", "Soil's soft tonight.", "They always come back up. Always." }
            },
            ["mascot"] = new[]
            {
                new[] { "GO TEAM!", "LET'S GOOOO!" },
                new[] { "TOUCHDOWN!", "GO! FIGHT! WIN!", "DEE-FENSE!" },
                new[] { "WHO'S THE BIGGEST FAN?!", "BIG GAME TONIGHT!" },
                new[] { "WE'RE NUMBER ONE!", "VICTORY DANCE!" },
                new[] { "...time out?", "Is that the OTHER team's mascot?!" },
                new[] { "Gotta keep the energy UP!", "No sitting in the stands!" },
                new[] { "...team.", "Something in here wants OUT." },
                new[] { "NEW JERSEY!", "TEAM SPIRIT LEVEL UP!" },
                new[] { "MONEY BALL!", "ENDORSEMENT DEAL!" },
                new[] { "GO TEAM! (...team.)", "...it's hot in here.", "...don't take the head off." }
            }
        };

        // Priority, cooldown, chance and urgency per cue.
        private static readonly Rule[] Rules =
        {
            new Rule(1, 0f, 1f, false),    // Start
            new Rule(2, 50f, 0.7f, false), // Streak
            new Rule(4, 6f, 1f, true),     // Boss
            new Rule(4, 6f, 1f, true),     // BossDown
            new Rule(5, 0f, 1f, true),     // Dragon
            new Rule(3, 60f, 1f, true),    // Hunted
            new Rule(3, 40f, 0.85f, true), // Hurt
            new Rule(3, 0f, 1f, true),     // Build
            new Rule(2, 30f, 1f, true),    // GoldRush
            new Rule(0, 0f, 1f, false)     // Idle
        };

        // Recorded lines per hero, keyed by clip name.
        private static readonly Dictionary<string, Dictionary<string, AudioClip>> voiceClips
            = new Dictionary<string, Dictionary<string, AudioClip>>();

        // How much each line clip must be scaled so everyone is heard at the same level.
        private static readonly Dictionary<AudioClip, float> lineGain = new Dictionary<AudioClip, float>();

        /// <summary>
        /// Base volume for both voice sources. It is multiplied by the clip's LineGain, which is
        /// capped at 1.1111112, so the product never exceeds about 1.0.
        /// </summary>
        private const float VoiceVolume = 0.9f;

        // Loudness each line is pulled toward.
        private const float LineTarget = -10f;

        // Lines are already each voice's own natural level, so hold them together rather
        // than pinning every one flat — this just takes a little of the swing off.
        private const float LineKeep = 0.5f;

        /// <summary>
        /// Created lazily by Source on the first spoken line and reused. Because there is a single
        /// source, a new line always cuts off the previous one.
        /// </summary>
        private static AudioSource voiceSource;
        /// <summary>
        /// Kept separate from voiceSource, so a menu preview never interrupts or replaces an
        /// in-game line.
        /// </summary>
        private static AudioSource previewSource;
        /// <summary>
        /// True while HoldVoice has the source paused. It keeps Pause and UnPause from being called
        /// again on every frame.
        /// </summary>
        private static bool voiceHeld;
        /// <summary>
        /// Unscaled time until which a new preview is refused, so repeated requests cannot stack
        /// clips.
        /// </summary>
        private static float previewUntil;
        /// <summary>
        /// An urgent cue waiting for the current bubble to clear; Cue.Count means none.
        /// </summary>
        private static Cue pending = Cue.Count;
        /// <summary>
        /// The text on screen. Null means no bubble, and Fire only shows a cue directly while this
        /// is null.
        /// </summary>
        private static string line;
        /// <summary>
        /// Scaled time of the last Show. Animate, SaidSoFar and Draw all measure the bubble's age
        /// from it.
        /// </summary>
        private static float shownAt;
        /// <summary>
        /// Total bubble lifetime in seconds, including the settle time after speech ends.
        /// </summary>
        private static float showFor;
        /// <summary>
        /// How long the reveal and mouth motion run: the clip length, or a reading-speed estimate
        /// when there is no clip.
        /// </summary>
        private static float sayFor;
        /// <summary>
        /// Earliest time a non-urgent cue may show, set to showFor plus QuietGap from each Show.
        /// </summary>
        private static float quietUntil;
        /// <summary>
        /// Earliest time an urgent cue may show, set to showFor plus UrgentGap from each Show.
        /// </summary>
        private static float urgentUntil;
        private static float pendingUntil;
        /// <summary>
        /// Scaled time of the next Scan, so the probes run five times a second rather than every
        /// frame.
        /// </summary>
        private static float scanAt;
        /// <summary>
        /// Run time of the next Idle remark, rescheduled 75 to 120 s ahead each time it fires.
        /// </summary>
        private static float idleAt;
        /// <summary>
        /// The GoldRushLeft value read on the previous scan; only a jump above it counts as a new
        /// rush.
        /// </summary>
        private static float goldRush;
        private static bool started;
        private static bool dragonSeen;
        /// <summary>
        /// Raised by Tick while a card is revealed and turned into the buildAt timer by the next
        /// Scan.
        /// </summary>
        private static bool buildPending;
        /// <summary>
        /// Set by OnKilled when a boss that was already remarked on dies, and consumed by the next
        /// Scan.
        /// </summary>
        private static bool bossDown;
        /// <summary>
        /// Guards the one-time Enemy.Killed subscription. ResetStatics clears it so the handler is
        /// added again.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Per cue, the time before which Fire ignores the cue. Show sets it from the cue's
        /// cooldown.
        /// </summary>
        private static readonly float[] readyAt = new float[(int)Cue.Count];
        /// <summary>
        /// Per cue, the index of the last line shown, so Show can avoid repeating it back to back.
        /// </summary>
        private static readonly int[] lastPick = new int[(int)Cue.Count];
        /// <summary>
        /// Last run time seen. Starting at -1 means the first Tick of a run never looks like time
        /// running backwards.
        /// </summary>
        private static float runTime = -1f;
        /// <summary>
        /// The big foe and its Life as of the last scan. Meet is only consulted when either one
        /// changes.
        /// </summary>
        private static Enemy foe;
        private static int foeLife;
        /// <summary>
        /// Timers for delayed cues. A value of -1 means unarmed, since real fire times are always
        /// positive.
        /// </summary>
        private static float dragonAt = -1f;
        private static float buildAt = -1f;
        /// <summary>
        /// True once health has recovered above HurtRearm, allowing Hurt to fire again.
        /// </summary>
        private static bool hurtArmed = true;
        /// <summary>
        /// Bosses and hunters already remarked on, oldest first, capped at 32 entries by Meet.
        /// </summary>
        private static readonly List<Met> met = new List<Met>();
        /// <summary>
        /// Ring buffer of kill counts, one slot per whole second of Time.time, indexed by second
        /// &amp; 63.
        /// </summary>
        private static readonly int[] perSecond = new int[64];
        private static int second = -1;
        /// <summary>
        /// Whether the current line has a recording. Animate then reads real audio output instead
        /// of faking a mouth from the letters.
        /// </summary>
        private static bool voiced;
        /// <summary>
        /// False until Animate has placed the spring. Show clears it, so each new bubble starts at
        /// the head instead of flying in from the old spot.
        /// </summary>
        private static bool trailed;
        /// <summary>
        /// Smoothed speech level from 0 to 1. It drives the bubble's slight swell and is exposed
        /// through TalkingAt.
        /// </summary>
        private static float talk;
        private static Vector3 headAt;
        private static Vector3 trail;
        private static Vector3 trailVel;
        /// <summary>
        /// Cached rig lookup, refreshed only when the player object changes.
        /// </summary>
        private static CharacterRig rig;
        private static Player rigOf;
        private static GUIStyle lettering;
        private static Texture2D oval;
        private static Texture2D tail;

        // The kit id keys the table, never a number out of the menu.
        private static string[] LinesFor(string hero, Cue cue)
        {
            // Returns null for an unknown kit id, an empty id when there is no kit, or a cue past
            // the kit's rows. Show treats null as nothing to say.
            if (!Lines.TryGetValue(hero, out var rows) || (int)cue >= rows.Length)
            {
                return null;
            }

            return rows[(int)cue];
        }

        // A line's recording is named for the text: lowercase, apostrophes dropped, each
        // run of anything else one hyphen.
        public static string VoiceFile(string line)
        {
            var sb = new System.Text.StringBuilder(line.Length);
            var gap = false;
            var lower = line.ToLowerInvariant();
            for (var i = 0; i < lower.Length; i++)
            {
                var c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    // The length check stops a leading gap, such as an opening quote or ellipsis,
                    // from producing a hyphen at the start.
                    if (gap && sb.Length > 0)
                    {
                        sb.Append('-');
                    }

                    sb.Append(c);
                    gap = false;
                    // The cap is checked only after a letter or digit is appended, so a name never
                    // ends on a hyphen and is at most 60 characters long.
                    if (sb.Length >= 60)
                    {
                        break;
                    }
                }
                else if (c != '\'')
                {
                    gap = true;
                }
            }

            return sb.ToString();
        }

        // A recording can outlast the bubble; the length decides the settling.
        private static float Speak(string hero, string text)
        {
            // Returns 0 when the kit has no clip for this text or the voice bus is off. Voice
            // treats 0 as the cue to play its fallback sound.
            var clip = VoiceClip(hero, text);
            if (clip == null || AudioMix.Off(AudioBus.Voice))
            {
                return 0f;
            }

            voiceSource = Source(voiceSource, "Hero voice");
            // Stopping before swapping the clip ensures the new line starts from the beginning and
            // never overlaps the old one.
            voiceSource.Stop();
            voiceSource.clip = clip;
            AudioMix.Track(voiceSource, AudioBus.Voice, VoiceVolume * LineGain(clip));
            voiceSource.Play();
            // A freshly played clip is not paused, so the held flag is cleared to let HoldVoice
            // pause it again later.
            voiceHeld = false;
            return clip.length;
        }

        // Sample one real line so the reader can hear how a kit will sound before
        // switching to it. The clip is played on the voice bus, so the voice volume and
        // mute apply, and the unscaled clock is used since this is shown while paused.
        public static void PreviewVoice()
        {
            // Uses the unscaled clock, so a preview requested while the game is paused is still
            // spaced by the clip length.
            if (Time.unscaledTime < previewUntil || AudioMix.Off(AudioBus.Voice))
            {
                return;
            }

            var hero = Player.Instance;
            // With no kit the id is empty, Recordings returns null and AnyLine gives null. The ??
            // then falls back to the "major" bank.
            var clip = AnyLine(hero != null && hero.Kit != null && hero.Kit.Definition != null ? hero.Kit.Definition.Id : "")
                ?? AnyLine("major");
            if (clip == null)
            {
                return;
            }

            previewSource = Source(previewSource, "Hero voice (preview)");
            previewSource.Stop();
            previewSource.clip = clip;
            AudioMix.Track(previewSource, AudioBus.Voice, VoiceVolume * LineGain(clip));
            previewSource.Play();
            previewUntil = Time.unscaledTime + clip.length;
        }

        /// <summary>
        /// Reuses an existing source. Otherwise it builds one on a GameObject that survives scene
        /// loads, with spatialBlend 0 so the voice is fully 2D and unaffected by camera position.
        /// </summary>
        private static AudioSource Source(AudioSource src, string name)
        {
            if (src != null)
            {
                return src;
            }

            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            return src;
        }

        // Each kit is its own folder; named outright rather than derived from the clip.
        private static Dictionary<string, AudioClip> Recordings(string hero)
        {
            // A null or empty id returns null, so callers never load the bare Voices folder.
            if (string.IsNullOrEmpty(hero))
            {
                return null;
            }

            // Each kit's folder is loaded once and cached even when it holds no clips, so a kit
            // without recordings does not hit Resources on every line.
            if (!voiceClips.TryGetValue(hero, out var bank))
            {
                bank = new Dictionary<string, AudioClip>();
                foreach (var clip in Resources.LoadAll<AudioClip>(VoicesFolder + "/" + hero))
                {
                    // Keyed by clip name, so a recording is found only if its file is named the
                    // way VoiceFile builds names. On duplicate names the last clip loaded wins.
                    bank[clip.name] = clip;
                }

                voiceClips[hero] = bank;
            }

            return bank;
        }

        private static AudioClip VoiceClip(string hero, string text)
        {
            var bank = Recordings(hero);
            return bank != null && bank.TryGetValue(VoiceFile(text), out var clip) ? clip : null;
        }

        private static AudioClip AnyLine(string hero)
        {
            var bank = Recordings(hero);
            if (bank == null || bank.Count == 0)
            {
                return null;
            }

            // Chooses an index uniformly and walks the values until the countdown reaches it. For
            // example, with three clips and pick 2, the third value enumerated is returned.
            var pick = UnityEngine.Random.Range(0, bank.Count);
            foreach (var clip in bank.Values)
            {
                if (pick-- == 0)
                {
                    return clip;
                }
            }

            return null;
        }

        // How much a line must be scaled to sit near the agreed level, measured once
        // from the loaded clip and cached.
        private static float LineGain(AudioClip clip)
        {
            // Cached per clip, so the full sample read and loudness measurement happen once per
            // clip.
            if (lineGain.TryGetValue(clip, out var gain))
            {
                return gain;
            }

            // load the whole clip once, if it isn't already
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                // If the data is still not Loaded right after the request, the check below returns
                // 1 without caching. The next call then tries again.
                clip.LoadAudioData();
            }

            // Sized for every sample of every channel, interleaved, as GetData fills it.
            var data = new float[clip.samples * clip.channels];
            if (clip.loadState != AudioDataLoadState.Loaded || !clip.GetData(data, 0))
            {
                // This is deliberately not stored in lineGain, so a clip that was not ready yet
                // gets measured properly on a later line.
                return 1f;
            }

            // Pull the level part way toward the target, never past the clip's peak.
            var level = AudioMix.Loudness(data, clip.frequency, clip.channels);
            gain = 1f;
            if (!float.IsInfinity(level) && !float.IsNaN(level))
            {
                // Starting the peak at 0.0001 keeps 1/peak finite, at most 10000, even for an
                // all-zero clip.
                var peak = 0.0001f;
                foreach (var s in data)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(s));
                }

                var target = LineTarget + (level - LineTarget) * LineKeep;
                // Three limits apply. The pull toward the target, the ceiling that stops the
                // loudest sample from exceeding 1.0 after scaling, and a fixed 1.1111112 cap on
                // boosts. Cuts are not limited.
                gain = Mathf.Min(Mathf.Pow(10f, (target - level) / 20f), 1f / peak, 1.1111112f);
            }

            lineGain[clip] = gain;
            return gain;
        }

        // Pause the voice while the game is paused and resume it after.
        private static void HoldVoice(bool hold)
        {
            // Returns early when the state is unchanged, so Tick can call this on every frame
            // without re-pausing.
            if (voiceSource == null || hold == voiceHeld)
            {
                return;
            }

            voiceHeld = hold;
            if (hold)
            {
                voiceSource.Pause();
            }
            else
            {
                voiceSource.UnPause();
            }
        }

        private static void StopVoice()
        {
            if (voiceSource != null)
            {
                voiceSource.Stop();
            }

            // Cleared so the next HoldVoice(true) actually pauses whatever plays next.
            voiceHeld = false;
        }

        /// <summary>
        /// Runs before any scene loads, so the statics start clean even when the editor skips
        /// domain reload between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clearing hooked makes the next Tick subscribe to Enemy.Killed again.
            hooked = false;
            NewRun();
        }

        private static void NewRun()
        {
            line = null;
            // Cooldowns, gaps and every per-run latch go back to their initial values, so the next
            // run starts with nothing pending and every cue ready.
            pending = Cue.Count;
            StopVoice();
            quietUntil = urgentUntil = 0f;
            Array.Clear(readyAt, 0, readyAt.Length);
            for (var i = 0; i < lastPick.Length; i++)
            {
                // -1 matches no index, so the first pick for each cue is never shifted.
                lastPick[i] = -1;
            }
            // With -1, any run time of 0 or more on the next Tick counts as progress, not as
            // another new run.
            runTime = -1f;
            scanAt = 0f;
            dragonAt = buildAt = -1f;
            goldRush = 0f;
            bossDown = buildPending = dragonSeen = started = false;
            hurtArmed = true;
            foe = null;
            met.Clear();
            Array.Clear(perSecond, 0, perSecond.Length);
            second = -1;
            // The first idle remark comes between 75 and 120 seconds into the run.
            idleAt = UnityEngine.Random.Range(IdleMin, IdleMax);
        }

        /// <summary>
        /// Seconds of silence after a bubble ends before an ordinary cue may show; urgent cues wait
        /// only UrgentGap. Some of these constants also act as pixel or timing values in Draw and
        /// Show.
        /// </summary>
        private const float QuietGap = 16f;
        private const float UrgentGap = 4f;
        /// <summary>
        /// An urgent cue parked in pending is dropped if it cannot be shown within this many
        /// seconds.
        /// </summary>
        private const float PendingFor = 4f;
        private const float ScanEvery = 0.2f;
        private const float StartAt = 2.5f;
        /// <summary>
        /// A streak needs at least 14 kills in three seconds, and also 2.2 times this run's typical
        /// three-second count.
        /// </summary>
        private const float StreakMin = 14f;
        private const float StreakSpike = 2.2f;
        private const float DragonDelay = 1.5f;
        private const float BuildDelay = 0.8f;
        /// <summary>
        /// Hysteresis: Hurt fires once below a quarter of max health and re-arms only above half.
        /// With Max 200, dropping to 49 fires it, and health must pass 100 before it can fire
        /// again.
        /// </summary>
        private const float HurtBelow = 0.25f;
        private const float HurtRearm = 0.5f;
        private const float IdleMin = 75f;
        private const float IdleMax = 120f;

        // Off when the setting is off, under a bot, or in batch mode.
        private static bool Allowed => GameSettings.HeroChatter && !BotInput.Active && !Application.isBatchMode;

        public static void Tick(GameManager gm)
        {
            // The handler is added once per session. It then counts kills even while chatter is
            // paused or disallowed.
            if (!hooked)
            {
                Enemy.Killed += OnKilled;
                hooked = true;
            }

            var player = Player.Instance;
            // When chatter is off or there is no player, the bubble, the pending cue and the voice
            // are dropped. Cooldowns and timers are kept.
            if (gm == null || player == null || !Allowed)
            {
                line = null;
                pending = Cue.Count;
                StopVoice();
                return;
            }

            // Run time going back means a new run began.
            if (gm.RunTime < runTime)
            {
                NewRun();
            }
            runTime = gm.RunTime;

            // A card being revealed means the build changed.
            if (gm.RevealIndex >= 0)
            {
                // This is re-raised on every frame the reveal is active, so Scan keeps pushing
                // buildAt forward. Build then fires about 0.8 s after the last scan that saw the
                // flag.
                buildPending = true;
            }

            // The voice pauses with the game.
            HoldVoice(!gm.IsPlaying);

            if (!gm.IsPlaying)
            {
                return;
            }

            var now = Time.time;

            // Expiry is checked before Scan, so a cue fired this frame can take the slot the
            // expired bubble left.
            if (line != null && now - shownAt > showFor)
            {
                line = null;
            }

            // Runs every playing frame, even with no line, so the spring keeps tracking the head
            // and talk decays to zero.
            Animate(player, now);

            if (now >= scanAt)
            {
                scanAt = now + ScanEvery;
                Scan(gm, player, now);
            }

            // A pending cue waits for the bubble to clear and for urgentUntil, but only until
            // pendingUntil. Example: a bubble shown at t=10 with showFor 3 sets urgentUntil to 17.
            // An urgent cue parked at t=11 expires at 15 and is never shown.
            if (line == null && pending != Cue.Count)
            {
                if (now > pendingUntil)
                {
                    pending = Cue.Count;
                }
                else if (now >= urgentUntil)
                {
                    var cue = pending;
                    pending = Cue.Count;
                    Show(cue, player, now);
                }
            }
        }

        private static void Scan(GameManager gm, Player player, float now)
        {
            // started is set before Fire, so if a bubble is already up the Start cue is not
            // retried later.
            if (!started && gm.RunTime >= StartAt)
            {
                started = true;
                Fire(Cue.Start, player, now);
            }

            // Roll first, so slots for seconds that passed without kills read as zero before they
            // are summed.
            Roll(now);
            var recent = 0;
            var earlier = 0;
            for (var i = 0; i < 3; i++)
            {
                // Masking with 63 wraps correctly even when second - i is negative early in a
                // session, because two's complement masking acts as modulo 64.
                recent += perSecond[(second - i) & 63];
            }
            // Slots 3 through 62 cover the sixty seconds before the recent window; slot 63 is
            // skipped.
            for (var i = 3; i < 63; i++)
            {
                earlier += perSecond[(second - i) & 63];
            }

            // earlier/20 is this run's own typical three seconds, so clearing a level reads
            // as a spike no matter how quick the kit is.
            if (recent >= Mathf.Max(StreakMin, earlier / 20f * StreakSpike))
            {
                Fire(Cue.Streak, player, now);
            }

            var foeNow = BigFoe(gm);
            // Meet is consulted only when the foe object or its Life changes, so a long fight
            // costs one list search, not one every scan.
            if (foeNow != null && (foeNow != foe || foeNow.Life != foeLife))
            {
                foe = foeNow;
                foeLife = foeNow.Life;
                if (Meet(foeNow))
                {
                    Fire(Cue.Boss, player, now);
                }
            }

            if (bossDown)
            {
                bossDown = false;
                // bossDown is cleared before Fire, so a boss death is announced at most once even
                // if Fire drops it.
                Fire(Cue.BossDown, player, now);
            }

            // The hunter reuses its enemy across hunts, so engaging again is a meeting.
            var engaged = Hubris.Engaged;
            if (engaged != null)
            {
                // The hunter shares the met list with bosses. A kill of that same hunter at the
                // same Life can therefore raise BossDown in OnKilled.
                var hunter = engaged.Body;
                if (hunter != null && Meet(hunter))
                {
                    Fire(Cue.Hunted, player, now);
                }
            }

            var dragon = DragonEvent.Current;
            var arrived = dragon != null && dragon.Arrived;
            // Arrival arms a 1.5 s timer once. dragonSeen keeps the timer from re-arming while the
            // event stays, and resets once the event is absent or no longer Busy.
            if (arrived && !dragonSeen)
            {
                dragonSeen = true;
                dragonAt = now + DragonDelay;
            }
            if (dragon == null || !dragon.Busy)
            {
                dragonSeen = false;
            }
            if (dragonAt > 0f && now >= dragonAt)
            {
                dragonAt = -1f;
                // The cue fires only if the dragon is still arrived when the timer expires; a
                // dragon gone within the delay is not announced.
                if (arrived)
                {
                    Fire(Cue.Dragon, player, now);
                }
            }

            var health = player.Health;
            if (health != null && !health.IsDead)
            {
                // Mathf.Max(1, Max) keeps the fraction finite when Max is zero.
                var frac = health.Current / Mathf.Max(1f, health.Max);
                if (hurtArmed && frac < HurtBelow)
                {
                    hurtArmed = false;
                    Fire(Cue.Hurt, player, now);
                }
                else if (frac > HurtRearm)
                {
                    hurtArmed = true;
                }
            }

            // Speak about a new build a moment after it is revealed.
            if (buildPending)
            {
                buildPending = false;
                buildAt = now + BuildDelay;
            }
            if (buildAt > 0f && now >= buildAt)
            {
                buildAt = -1f;
                Fire(Cue.Build, player, now);
            }

            var econ = RunEconomy.Instance;
            if (econ != null)
            {
                // A normal countdown only lowers GoldRushLeft. A rise of more than 1 since the
                // last scan means a rush was started or extended.
                if (econ.GoldRushLeft > goldRush + 1f)
                {
                    Fire(Cue.GoldRush, player, now);
                }
                goldRush = econ.GoldRushLeft;
            }

            if (gm.RunTime >= idleAt)
            {
                // Rescheduled before Fire, so an idle remark that is refused by chance, gaps or a
                // busy bubble is skipped rather than retried every scan.
                idleAt = gm.RunTime + UnityEngine.Random.Range(IdleMin, IdleMax);
                Fire(Cue.Idle, player, now);
            }
        }

        // One reading of which enemy counts as a fight worth commenting on, so
        // Boss and Hunted cannot repeat the same probes and disagree. Level bosses and
        // the overworld wardens both answer; the Hubris hunter has its own line.
        private static Enemy BigFoe(GameManager gm)
        {
            // Checked in a fixed order: level boss, then a living warden, then a lair's boss, then
            // the engaged demi-boss camp. The first hit wins, so only one foe is tracked at a
            // time.
            var level = gm.Boss;
            if (level != null && level.IsAlive && level.IsBoss)
            {
                return level;
            }

            if (StageDirector.Current is OpenStageDirector open)
            {
                if (open.ActiveWarden != null && open.ActiveWarden.IsAlive)
                {
                    return open.ActiveWarden;
                }

                if (open.ActiveLair != null && open.ActiveLair.Boss != null)
                {
                    return open.ActiveLair.Boss;
                }
            }

            // Null when no camp is engaged, which tells Scan there is no big foe.
            return DemiBossCamp.Engaged?.Enemy;
        }

        // One comment per Enemy.Life, so turtling at a fight never nags.
        private static bool Meet(Enemy e)
        {
            // A linear search over at most 32 entries. It matches both the object and its Life.
            foreach (var seen in met)
            {
                if (seen.Enemy == e && seen.Life == e.Life)
                {
                    return false;
                }
            }

            met.Add(new Met { Enemy = e, Life = e.Life });
            // The oldest entry is evicted past 32, so after many other meetings an old fight can
            // count as new again.
            if (met.Count > 32)
            {
                met.RemoveAt(0);
            }

            return true;
        }

        private static void OnKilled(Enemy e)
        {
            if (e == null)
            {
                return;
            }

            // Roll first so the kill lands in the slot for the current second rather than a stale
            // one.
            Roll(Time.time);
            perSecond[second & 63]++;
            for (var i = 0; i < met.Count; i++)
            {
                // Only enemies that Meet recorded can raise BossDown. The entry is removed, so the
                // same death is never counted twice.
                if (met[i].Enemy == e && met[i].Life == e.Life)
                {
                    bossDown = true;
                    met.RemoveAt(i);
                    return;
                }
            }
        }

        // One slot per second of the trailing minute, cleared as time passes them by.
        private static void Roll(float now)
        {
            // The slot is floor(Time.time). A first call, or a gap of more than 63 seconds, clears
            // the whole ring and restarts at the current second.
            var seconds = Mathf.FloorToInt(now);
            if (second < 0 || seconds - second > 63)
            {
                Array.Clear(perSecond, 0, perSecond.Length);
                second = seconds;
                return;
            }

            // Example: second 100 and now 102.7 zero slots 37 and 38 (101 & 63 and 102 & 63) and
            // leave second at 102.
            while (second < seconds)
            {
                perSecond[++second & 63] = 0;
            }
        }

        private static void Fire(Cue cue, Player player, float now)
        {
            var rule = Rules[(int)cue];
            // The cooldown is checked first. The chance roll is then skipped for a kit's signature
            // cue, and Random.value never exceeds 1, so a Chance of 1 always passes.
            if (now < readyAt[(int)cue] || (UnityEngine.Random.value > rule.Chance && !Signature(player, cue)))
            {
                return;
            }

            // A signature moment is treated as urgent even when its rule is not, so it can use the
            // short gap and the pending slot.
            var urgent = rule.Urgent || Signature(player, cue);
            if (line == null && now >= (urgent ? urgentUntil : quietUntil))
            {
                Show(cue, player, now);
                return;
            }

            // Non-urgent cues that cannot show right now are dropped; only urgent ones wait.
            if (!urgent)
            {
                return;
            }

            // An equal or higher priority replaces the pending cue and refreshes its deadline.
            // Example: a pending Hurt (3) gives way to Dragon (5), but a Hurt fired afterwards
            // cannot displace Dragon.
            if (pending == Cue.Count || rule.Priority >= Rules[(int)pending].Priority)
            {
                pending = cue;
                pendingUntil = now + PendingFor;
            }
        }

        // A moment the kit's own idiom lands better, so it speaks freely.
        private static bool Signature(Player player, Cue cue)
        {
            // With no kit the id is empty and nothing is a signature.
            var id = player.Kit != null && player.Kit.Definition != null ? player.Kit.Definition.Id : "";
            return id switch
            {
                "lunchlady" or "mascot" or "gravedigger" => cue == Cue.Streak,
                "trashwizard" or "drunkunc" => cue == Cue.Dragon,
                "repoman" or "major" => cue == Cue.BossDown,
                _ => false,
            };
        }

        private static void Show(Cue cue, Player player, float now)
        {
            var id = player.Kit != null && player.Kit.Definition != null ? player.Kit.Definition.Id : "";
            // When the kit has no lines for the cue, Show returns before touching the timers. No
            // cooldown or gap starts.
            var pool = LinesFor(id, cue);
            if (pool == null || pool.Length == 0)
            {
                return;
            }

            var pick = UnityEngine.Random.Range(0, pool.Length);
            // Example: with three lines, a last pick of 2 and a new pick of 2, the pick moves to
            // 0. A one-line pool always repeats.
            if (pool.Length > 1 && pick == lastPick[(int)cue])
            {
                pick = (pick + 1) % pool.Length;
            }
            lastPick[(int)cue] = pick;
            line = pool[pick];
            shownAt = now;

            // With a recording the bubble follows the voice: the reveal and the settling
            // last exactly as long as the sentence says. Without one it is the old reading
            // speed, and the cartoon noise below still says something for the kit.
            var recording = Voice(id, line);
            voiced = recording > 0f;
            // Without a recording, a 20-character line reveals over 0.2 + 0.9 = 1.1 s.
            sayFor = voiced ? recording : ScanEvery + 0.045f * line.Length;
            // Example: 20 characters with no clip gives max(2.5, 2.5, 0.6) = 2.5 s. The same text
            // with a 3 s clip gives max(2.5, 4.4, 3.6) = 4.4 s.
            showFor = Mathf.Max(Mathf.Clamp(1.4f + 0.055f * line.Length, StreakSpike, 4.5f), sayFor + 1.4f, recording + 0.6f);
            trailed = false;
            // Both gaps count from the show time plus the whole lifetime, so they start once the
            // bubble has gone.
            quietUntil = now + showFor + QuietGap;
            urgentUntil = now + showFor + UrgentGap;
            // Start gets MaxValue, so it fires only once per run until NewRun clears readyAt.
            readyAt[(int)cue] = cue == Cue.Start ? float.MaxValue : now + Rules[(int)cue].Cooldown;
        }

        // Plays the recorded line; without one, a short sound that fits the kit.
        private static float Voice(string id, string text)
        {
            // Returns the clip length when a recording played. Otherwise it plays a one-shot
            // effect chosen by kit id and returns 0, so Show falls back to reading speed.
            var spoken = Speak(id, text);
            if (spoken > 0f)
            {
                return spoken;
            }

            switch (id)
            {
                case "clown":
                    Sfx.Play(SfxId.Honk, 0.22f, 1.25f, 0.06f);
                    break;
                case "beekeeper":
                    Sfx.Play(SfxId.Buzz, 0.25f, 1.1f, 0.06f);
                    break;
                case "crossingguard":
                    Sfx.Play(SfxId.Whistle, 0.18f, 1.3f, 0.06f);
                    break;
                case "photographer":
                    Sfx.Play(SfxId.Shutter, 0.25f, 1f, 0.06f);
                    break;
                case "drunkunc":
                    Sfx.Play(SfxId.Burp, 0.22f, 1.2f, 0.06f);
                    break;
                default:
                    Sfx.Play(SfxId.Pop, 0.2f, 1.7f, 0.06f);
                    break;
            }

            return 0f;
        }

        // How hard the local player's bubble is talking right now; zero for any other transform.
        public static float TalkingAt(Transform root)
        {
            // Any transform other than Player.Instance's gets 0, as does a level below 0.001.
            return talk > 0.001f && Player.Instance != null && Player.Instance.transform == root ? talk : 0f;
        }

        // A moving head trails a spring a beat behind, so the bubble lags as it goes.
        // `talk` smooths the speech level from what is actually playing.
        private static void Animate(Player player, float now)
        {
            headAt = HeadPoint(player);
            // Capping dt at 0.05 keeps a long frame from making the spring step overshoot wildly.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (!trailed)
            {
                trail = headAt;
                trailVel = Vector3.zero;
                trailed = true;
            }
            else
            {
                // Stiffness gives an angular frequency of about 13.8 rad/s, and with this damping
                // the ratio is about 0.45. The trail overshoots slightly, then settles.
                const float Stiffness = 191.07556f, Damping = 12.440707f;
                // Velocity is updated before position, a semi-implicit step that stays stable at
                // these frame times.
                trailVel += (Stiffness * (headAt - trail) - Damping * trailVel) * dt;
                trail += trailVel * dt;
            }

            var target = 0f;
            var age = now - shownAt;
            if (line != null && age < sayFor)
            {
                if (voiced && voiceSource != null && voiceSource.isPlaying)
                {
                    // Reads the last 256 output samples of the playing line. An RMS of 0.1 scaled
                    // by 5 gives a target of 0.5.
                    voiceSource.GetOutputData(heard, 0);
                    var sum = 0f;
                    foreach (var s in heard)
                    {
                        sum += s * s;
                    }
                    target = Mathf.Clamp01(Mathf.Sqrt(sum / heard.Length) * 5f);
                }
                else
                {
                    // Without audio, the character at the reveal position decides. Letters and
                    // digits pulse between 0.55 and 1.0 about every 0.15 s, and spaces or
                    // punctuation drop to 0, so the level dips between words.
                    target = char.IsLetterOrDigit(line[Mathf.Clamp((int)(age / sayFor * line.Length), 0, line.Length - 1)])
                        ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(age * Mathf.PI * 6.5f))
                        : 0f;
                }
            }

            // Rises at 30 per second and falls at 10 per second, frame-rate independent. At 60 fps
            // a rise covers about 39% of the gap per frame.
            var rate = target > talk ? 30f : 10f;
            talk = Mathf.Lerp(talk, target, 1f - Mathf.Exp(-rate * dt));
        }

        /// <summary>
        /// One shared buffer, so reading the output each frame allocates nothing.
        /// </summary>
        private static readonly float[] heard = new float[256];

        // The mouth, via the rig. Falls back to a guessed standing height.
        private static Vector3 HeadPoint(Player player)
        {
            // GetComponentInChildren runs only when the player object changes, not every frame.
            if (rigOf != player)
            {
                rigOf = player;
                rig = player.GetComponentInChildren<CharacterRig>();
            }

            if (rig != null && rig.Head != null)
            {
                // 0.15 above the head bone, approximately mouth-to-crown clearance for the
                // bubble's anchor.
                return rig.Head.position + Vector3.up * 0.15f;
            }

            return player.Position + Vector3.up * HeadHeight(player);
        }

        // Letters not yet spoken are drawn transparent, so the wrap holds still.
        private static string SaidSoFar(float age)
        {
            // Example: "Hook, line and sinker!" at 30% gives ceil(6.6) = 7, which lands inside
            // "line". The cut then advances to the following space, so "Hook, line" shows and
            // whole words appear at once.
            var shown = Mathf.Clamp01(age / sayFor);
            var from = Mathf.CeilToInt(shown * line.Length);
            while (from < line.Length && line[from] != ' ')
            {
                from++;
            }

            // The hidden tail relies on richText, which the lettering style enables.
            return from < line.Length
                ? line.Substring(0, from) + "<color=#00000000>" + line.Substring(from) + "</color>"
                : line;
        }

        // Draws the speech bubble above the player's head.
        public static void Draw(Camera cam, GameManager gm, Player player)
        {
            // Painting only on Repaint keeps the bubble to one draw per frame and skips layout and
            // input events.
            if (line == null || cam == null || gm == null || player == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Hidden while not playing, behind the map and the inventory.
            if (!gm.IsPlaying || MapHUD.Showing || InventoryPanel.IsOpen || !Allowed)
            {
                return;
            }

            if (player.Health != null && player.Health.IsDead)
            {
                return;
            }

            var age = Time.time - shownAt;
            if (age < 0f || age > showFor)
            {
                return;
            }

            // Draw waits until Animate has placed the trail for this bubble, so it never anchors
            // to a stale position.
            if (!trailed)
            {
                return;
            }
            var head = cam.WorldToScreenPoint(headAt);
            var base_ = cam.WorldToScreenPoint(trail);
            // Skipped when the head is behind the camera, where the projected point would be
            // mirrored.
            if (head.z <= 0f)
            {
                return;
            }

            // Screen y runs upward and GUI y downward, hence the flip before dividing by the UI
            // scale.
            var pivot = new Vector2(head.x / UIKit.Scale, (Screen.height - head.y) / UIKit.Scale);

            // The point where the tail reaches over the rim, pulled toward the trail and
            // offset to one side of it. The offset is what gives the line an S-curve.
            var away = base_.z > 0f
                ? Vector2.ClampMagnitude(new Vector2(base_.x - head.x, head.y - base_.y) / UIKit.Scale, 46f)
                : Vector2.zero;

            // Built once. richText is needed for the transparent tag from SaidSoFar.
            lettering ??= new GUIStyle(HudKit.Display(22, TextAnchor.MiddleCenter)) { wordWrap = true, richText = true };

            // Capped at 250 so long lines wrap. Height is measured on the full line, so the box
            // does not change size during the reveal.
            var innerWidth = Mathf.Min(HudKit.Width(line, lettering), 250f);
            var innerHeight = HudKit.Height(line, lettering, innerWidth);

            // Wider than it is tall, the way a comics balloon is.
            var width = innerWidth * 1.28f + 30f;
            var height = innerHeight * 1.5f + 22f;
            var barWidth = Screen.width / UIKit.Scale;
            var barHeight = 1080f;

            // Placed up and to the right of the head plus the trail offset, so the bubble drifts
            // behind a moving head.
            var centre = new Vector2(pivot.x + width * 0.18f + 18f, pivot.y - 34f - height * 0.5f) + away;
            // The horizontal clamp keeps a 16-unit margin. The vertical range runs from 90 to 220
            // short of a fixed 1080-tall layout.
            centre.x = Mathf.Clamp(centre.x, QuietGap + width * 0.5f, barWidth - QuietGap - width * 0.5f);
            centre.y = Mathf.Clamp(centre.y, 90f + height * 0.5f, barHeight - 220f - height * 0.5f);
            var rect = new Rect(centre.x - width * 0.5f, centre.y - height * 0.5f, width, height);

            // Fades out at the end; pops in unless motion is reduced, where it fades in.
            float presence = Mathf.Clamp01((showFor - age) / ScanEvery), scale = 1f;
            if (GameSettings.ReducedMotion)
            {
                // With reduced motion there is no scaling; the bubble fades in over 0.15 s
                // instead.
                presence *= Mathf.Clamp01(age / 0.15f);
            }
            else
            {
                // Pops from 0.45 through an overshoot to full size over 0.2 s, shrinks toward 0.85
                // while fading, and swells up to 4% with talk.
                scale = Mathf.LerpUnclamped(0.45f, 1f, OutBack(Mathf.Clamp01(age / ScanEvery)))
                     * Mathf.Lerp(0.85f, 1f, presence) * (1f + 0.04f * talk);
            }

            var gui = GUI.matrix;
            // Scaling is done about the pivot, so the bubble grows out of the head point rather
            // than its own corner.
            GUI.matrix = gui * Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(scale, scale, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);

            // The tail parts from the rim on the head's side. Half a height is the rim
            // along that direction, so the socket is the direction scaled onto it.
            var from = pivot - rect.center;
            var span = from.magnitude;
            var dir = span > 1f ? from / span : Vector2.down;
            var half = new Vector2(rect.width * 0.5f, rect.height * 0.5f);
            // Distance from the centre to the ellipse edge along dir. For a 200 by 100 rect with
            // dir straight down it is 1/sqrt(0 + (1/50)²) = 50.
            var rim = 1f / Mathf.Sqrt(Sq(dir.x / half.x) + Sq(dir.y / half.y));
            // The joint sits 10 units inside the rim so the tail's base is hidden under the paper.
            var joint = rect.center + dir * (rim - 10f);
            var tip = pivot - dir * StreakMin;
            // The tail is drawn only when it is longer than 16 units and points away from the
            // bubble, meaning the head lies outside it.
            var long_ = (tip - joint).sqrMagnitude > 256f && Vector2.Dot(tip - joint, dir) > 0f;

            var ink = HudKit.A(ComicTheme.Ink, presence);
            var paper = HudKit.A(ComicTheme.Paper, presence);

            // Soft ground shadow, then ink, then paper.
            ComicTheme.Tex(new Rect(rect.x + 4f, rect.y + 5f, rect.width, rect.height), Oval, new Color(0f, 0f, 0f, 0.35f * presence));
            ComicTheme.Tex(HudKit.Inset(rect, -3f), Oval, ink);
            if (long_)
            {
                Tail(gui, scale, pivot, joint, tip + dir * 3f, 30f, ink);
            }

            ComicTheme.Tex(rect, Oval, paper);
            if (long_)
            {
                Tail(gui, scale, pivot, joint, tip, 22f, paper);
            }

            // The lettering, in ink.
            ComicTheme.Label(new Rect(centre.x - innerWidth * 0.5f - 4f, centre.y - innerHeight * 0.5f - 1f, innerWidth + 8f, innerHeight + 2f),
                SaidSoFar(age), lettering, ink);

            // Restores the matrix that was current before, so later GUI drawing is not scaled.
            GUI.matrix = gui;
        }

        private static float Sq(float v) => v * v;

        // Pops past full size then settles.
        private static float OutBack(float k)
        {
            const float S = 1.70158f;
            var v = k - 1f;
            // At k=0 this gives 1 - 2.70158 + 1.70158 = 0, and at k=1 it gives 1. In between it
            // peaks about 10% above 1 before settling.
            return 1f + (S + 1f) * v * v * v + S * v * v;
        }

        // The controller's top if there is one, else a guess that leaves the line clear
        // of the head.
        private static float HeadHeight(Player player)
        {
            var body = player.GetComponent<CharacterController>();
            // The top of the capsule plus 0.35, never below 1.8. Example: center.y 1 and height 2
            // give 2.35. With no controller it is 2.2.
            return body != null ? Mathf.Max(1.8f, body.center.y + body.height * 0.5f + 0.35f) : 2.2f;
        }

        // One tail triangle from the rim toward the head, under the bubble's scale.
        private static void Tail(Matrix4x4 baseMatrix, float s, Vector2 pivot, Vector2 from, Vector2 to, float width, Color col)
        {
            var v = to - from;
            // Subtracting 90 degrees aligns the rect's length, which runs along its y axis, with
            // the from-to direction.
            var angle = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg - 90f;
            // Rebuilds the same scale about the pivot that Draw uses, so the tail scales with the
            // bubble.
            var gui = baseMatrix * Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(s, s, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = gui * Matrix4x4.TRS(from, Quaternion.Euler(0f, 0f, angle), Vector3.one);
            ComicTheme.Tex(new Rect(-width * 0.5f, 0f, width, v.magnitude), TailTex, col);
            // Resets to the scaled matrix, not the base one, so Draw's following layers stay
            // scaled.
            GUI.matrix = gui;
        }

        private static Texture2D Oval
        {
            get
            {
                if (oval != null)
                {
                    return oval;
                }

                // A white circle whose alpha falls across one pixel at radius 127. A pixel at
                // distance 127 gets alpha 0.5. Drawn into a non-square rect, it stretches into the
                // ellipse.
                oval = NewMask(256, 256);
                var px = new Color32[256 * 256];
                const float R = 128f - 1f;
                for (var y = 0; y < 256; y++)
                {
                    for (var x = 0; x < 256; x++)
                    {
                        var dx = x + 0.5f - 128f;
                        var dy = y + 0.5f - 128f;
                        var a = Mathf.Clamp01(R - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                        px[y * 256 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                }
                oval.SetPixels32(px);
                // Mipmaps are skipped and the CPU copy is released once uploaded; the pixels are
                // never read back.
                oval.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return oval;
            }
        }

        // A triangle widening from a point at one end to nearly full width at the other.
        private static Texture2D TailTex
        {
            get
            {
                if (tail != null)
                {
                    return tail;
                }

                tail = NewMask(64, 128);
                var px = new Color32[64 * 128];
                const float HalfWidth = 31f;
                for (var y = 0; y < 128; y++)
                {
                    // Half-width grows linearly from almost 0 in the first row to 31 in the last,
                    // with a one-pixel alpha ramp along the edges.
                    var reach = (y + 0.5f) / 128f * HalfWidth;
                    for (var x = 0; x < 64; x++)
                    {
                        var a = Mathf.Clamp01(reach - Mathf.Abs(x + 0.5f - 32f) + 0.5f);
                        px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                }
                tail.SetPixels32(px);
                tail.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return tail;
            }
        }

        private static Texture2D NewMask(int w, int h)
        {
            // No mipmaps and clamped wrapping, so edge pixels never bleed from the far side.
            // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            return t;
        }
    }
}
