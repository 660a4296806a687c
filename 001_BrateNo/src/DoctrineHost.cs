/*
 * Runs the player's doctrine. Start finds the kit's first two perk paths. Refresh then totals the
 * ranks in each path and picks one of three forms of the kit's doctrine, reapplying its stats
 * whenever the pick changes, and it reruns on every ledger change. When the kit fires an ability,
 * Update and TickAbility track a run so the form can drop trail pieces and fire its end effect.
 * The public effect methods are what forms call on this host, and Update drains the timed mine and
 * buff lists. OnDestroy unsubscribes, undoes live buffs, returns the absorb hook and resets the
 * doctrine pack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace BrateNo
{
    public class DoctrineHost : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so the last host to
        /// wake is the one held.
        /// </summary>
        public static DoctrineHost Instance { get; private set; }
        public Player Player { get; private set; }
        public CharacterKit Kit { get; private set; }
        public DoctrineForm Form { get; private set; }
        public int RanksA { get; private set; }
        public int RanksB { get; private set; }
        /// <summary>
        /// The values 'a', 'b' and 'h' force form A, B or Hybrid in Refresh; any other value leaves
        /// the pick to ranks, and Toward gives hints only while this is zero.
        /// </summary>
        public char Forced;
        private Doctrine doctrine;
        private BuildLedger ledger;
        private Action<Vector3> onAbility;
        private bool running;
        private Vector3 start,lastDrop;
        private float runTime;
        private float guardUntil;
        private Func<float,float> guardAbsorb,guardNext;
        /// <summary>
        /// The delegates are built once and kept in fields so the same instances can later be
        /// unsubscribed and compared against Health.Absorb.
        /// </summary>
        void Awake(){ Instance=this; Player=GetComponent<Player>(); onAbility=new Action<Vector3>(OnAbility); guardAbsorb=new Func<float,float>(GuardHit); }
        void Start()
        {
            Kit=Player.Kit;
            ledger=GetComponent<BuildLedger>();
            // A missing kit or definition gives an empty id for the doctrine lookup.
            string kit=Kit!=null&&Kit.Definition!=null?Kit.Definition.Id:"";
            doctrine=Doctrines.Of(kit);
            // PathA becomes the first named perk path and PathB the first different one after it;
            // Signature Build perks and unnamed paths count toward neither, and any third path is
            // ignored.
            if(Kit!=null&&Kit.Definition!=null) foreach(var d in Kit.Definition.Perks)
            {
                if(d.Path=="Signature Build"||string.IsNullOrEmpty(d.Path)) continue;
                if(PathA=="") PathA=d.Path; else if(PathB==""&&d.Path!=PathA) PathB=d.Path;
            }
            if(Kit!=null) Kit.AbilityUsed+=onAbility;
            if(ledger!=null) ledger.Changed+=Refresh;
            // Run once here so Form is set before any ability or hint reads it.
            Refresh();
        }
        void OnDestroy()
        {
            if(Kit!=null) Kit.AbilityUsed-=onAbility;
            if(ledger!=null) ledger.Changed-=Refresh;
            // Buffs still running are undone by subtracting the same percent they added.
            foreach(BuffLeft b in buffs) Player.Stats.AddPercent(b.Stat,-b.Amount);
            buffs.Clear();
            // The previous absorb hook is restored only if nothing has replaced the guard hook
            // since.
            if(Player!=null&&Player.Health!=null&&Player.Health.Absorb==guardAbsorb) Player.Health.Absorb=guardNext;
            Doctrines.ResetPack();
            if(Instance==this) Instance=null;
        }
        public void Refresh()
        {
            if(doctrine==null||Kit==null) return;
            int a=0,b=0;
            // Ranks are summed per path; perks on neither path add nothing.
            foreach(var d in Kit.Definition.Perks) if(d.Path==PathA) a+=Kit.Rank(d.Id); else if(d.Path==PathB) b+=Kit.Rank(d.Id);
            RanksA=a; RanksB=b;
            // A lead of two ranks is needed to leave Hybrid: 5 in A against 3 in B picks A, while
            // 4 against 3 stays Hybrid.
            DoctrineForm f = Forced=='a'?doctrine.A : Forced=='b'?doctrine.B : Forced=='h'?doctrine.Hybrid :
                             a-b>=2?doctrine.A : a-b<=-2?doctrine.B : doctrine.Hybrid;
            // Nothing is reapplied while the pick stays the same, so repeated ledger changes cost
            // little.
            if(ReferenceEquals(f,Form)) return;
            bool first=Form==null;
            // The pack is reset before both stats are applied, so the old form's bonuses don't
            // stack with the new one.
            Form=f; Doctrines.ResetPack();
            Doctrines.Apply(f.StatA,f.A); Doctrines.Apply(f.StatB,f.B);
            Kit.ApplyForm(f.Id);
            Debug.Log($"[Build] Doctrine {f.Name} ({f.Id}): {PathA} {a} vs {PathB} {b}");
            // If this leads back into Refresh, Form is already f and the same-form check returns
            // early.
            if(ledger!=null) ledger.Touch();
            // The first pick, made from Start, is silent; only later switches show the ring,
            // sparks and name popup.
            if(first) return;
            Fx.Ring(Player.Position+Vector3.down*0.9f+Vector3.up*0.1f,Kit.Definition.Accent,3f,36,0.5f);
            Fx.Burst(FxKind.Spark,Player.Position,Kit.Definition.Accent,18,5f,0.15f,0.4f,0.5f);
            DamagePopups.Spawn(Player.Position+Vector3.up*2.8f,f.Name.ToUpperInvariant(),Kit.Definition.Accent,1.5f);
        }

        /// <summary>
        /// Uses the same thresholds as Refresh but without forcing, so Toward can test rank leads
        /// that don't exist yet.
        /// </summary>
        DoctrineForm FormAt(int ranksAheadA)
            => ranksAheadA>=2 ? doctrine.A : ranksAheadA<=-2 ? doctrine.B : doctrine.Hybrid;

        public string Toward(PerkDefinition perk)
        {
            // No hint is given while a form is forced, or for perks outside the two tracked paths.
            if(doctrine==null||Kit==null||Form==null||perk==null||Forced!=0||string.IsNullOrEmpty(perk.Path)) return "";
            int side=perk.Path==PathA?1:perk.Path==PathB?-1:0;
            if(side==0) return "";
            int left=0;
            // left counts the ranks still open on this perk's path, which bounds how far ahead to
            // look.
            foreach(PerkDefinition d in Kit.Definition.Perks) if(d.Path==perk.Path) left+=Mathf.Max(0,d.MaxRank-Kit.Rank(d.Id));
            int ahead=RanksA-RanksB;
            // Steps the lead one rank at a time toward this path and reports the first step that
            // changes form. From Hybrid at lead 0, a path A perk gives lead 1 (still Hybrid), then
            // lead 2 (form A), so the hint reads "1 more for" that form's name.
            for(int i=1;i<=left;i++)
            {
                DoctrineForm f=FormAt(ahead+side*i);
                if(ReferenceEquals(f,Form)) continue;
                string w=f.Name.ToUpperInvariant();
                return i==1 ? "Switches you to <b>"+w+"</b>" : (i-1)+" more for <b>"+w+"</b>";
            }
            return "";
        }
        void OnAbility(Vector3 from)
        {
            // Forms with neither an end effect nor a trail don't start a run.
            if(Form==null||(Form.End==null&&Form.Trail==null)) return;
            // lastDrop starts at the ability origin, so the first trail piece needs a full spacing
            // of travel.
            running=true; start=lastDrop=from; runTime=0f;
        }
        void Update()
        {
            if(GameManager.Instance==null||!GameManager.Instance.IsPlaying) return;
            // Mines and buffs are only checked while the game reports playing and time moves
            // forward.
            float dt=Time.deltaTime; if(dt<=0f) return;
            if(running) TickAbility(dt);
            // Walked backwards so RemoveAt skips nothing; each due mine bursts with the damage
            // fixed when it was laid and a push scaled from its radius.
            for(int i=mines.Count-1;i>=0;i--){ Pending p=mines[i]; if(Time.time<p.When) continue; mines.RemoveAt(i); Burst(p.At,p.Radius,0f,Element.None,BurstPushOf(p.Radius),p.Damage); }
            // Expired buffs take back exactly the percent they added.
            for(int i=buffs.Count-1;i>=0;i--) if(Time.time>=buffs[i].Until){ Player.Stats.AddPercent(buffs[i].Stat,-buffs[i].Amount); buffs.RemoveAt(i); }
        }
        /// <summary>
        /// Push grows linearly with radius: a radius of 3 gives exactly Doctrines.BurstPush, and a
        /// radius of 6 gives twice that.
        /// </summary>
        static float BurstPushOf(float radius) => Doctrines.BurstPush*radius/3f;
        void TickAbility(float dt)
        {
            runTime+=dt;
            // at sits 0.9 below the player position and is the ground point used for trail pieces.
            Vector3 foot=Player.Position, at=foot+Vector3.down*0.9f;
            // The distance is measured flat on the ground, so a trail piece drops about every
            // TrailSpacing units travelled.
            if(Form.Trail!=null){ Vector3 step=foot-lastDrop; step.y=0f; if(step.sqrMagnitude>=Doctrines.TrailSpacing*Doctrines.TrailSpacing){ lastDrop=foot; Form.Trail(this,at); } }
            // The run ends once the dash is over after a 0.1 second grace, or at EndWait at the
            // latest; End receives the start point and the current position.
            if(runTime> .1f&&!Player.Controller.IsDashing||runTime>=Doctrines.EndWait){ running=false; Form.End?.Invoke(this,start,foot); }
        }

        // ---------------------------------------------------------------
        // Effects the forms call. Each uses the templates that already
        // exist; the host only picks where and how hard.
        // ---------------------------------------------------------------
        public float Power(float baseDamage,float perLevel)
            => (baseDamage+perLevel*(Player.Experience.Level-1))*Player.Stats.Get(StatType.Damage);
        public void Burst(Vector3 at,float radius,float share,Element element,float push,float damage=-1f)
        {
            // With no explicit damage this is Power(20, 5) times share: at level 3 that is 20 +
            // 5*2 = 30, times the Damage stat, times share.
            float d=damage>=0f?damage:Power(20f,5f)*share;
            // Element None uses the kit accent; other elements use their status color.
            Color ring=element==Element.None?Kit.Definition.Accent:ElementColor(element);
            Fx.Ring(at+Vector3.down*.8f,ring,radius,28,.35f);
            Fx.Burst(FxKind.Spark,at,ring,12,5f,.15f,.4f,radius*.4f);
            AreaHits.Damage(Player.Stats,at,radius,d,push,null,false,EquipmentDamage.Other,null,element,CarrierType.None);
        }
        static Color ElementColor(Element e)
        {
            switch(e)
            {
                case Element.Fire:  return StatusTuning.BurnColor;
                case Element.Shock: return StatusTuning.ShockColor;
                case Element.Holy:  return StatusTuning.HolyColor;
                // Any other element, Steel included, gets a fixed pale color.
                default:            return new Color(.85f,.88f,.95f);
            }
        }
        /// <summary>
        /// Zone strength comes from Power(8, 2), so it scales with level and the Damage stat like
        /// the other effects.
        /// </summary>
        public void Zone(Vector3 at,StatusKind status,float radius,float seconds)
            => StatusZone.Spawn(StatusZone.Kind.Bloom,at+Vector3.down*.9f,radius,seconds,status,Power(8f,2f),false);
        public void Mine(Vector3 at,float radius,float share,float delay)
        {
            // At most 8 mines wait at once; extra calls are dropped.
            if(mines.Count>=8) return;
            Fx.Ring(at+Vector3.down*.85f,new Color(1f,.4f,.2f),radius,24,delay);
            // Damage is computed now, so later level or stat changes don't alter a mine already
            // laid.
            mines.Add(new Pending{At=at,Radius=radius,Damage=Power(20f,5f)*share,When=Time.time+delay});
        }
        public void Pull(Vector3 at,float radius)
        {
            List<Enemy> hit=AreaHits.Rent(); EnemyRegistry.Query(at,radius,hit,true);
            // The push points at the center and is the flat offset times 2.5, so enemies farther
            // out are pulled harder.
            foreach(Enemy e in hit) if(e.IsAlive){ Vector3 d=at-e.Position; d.y=0f; e.Push(d*2.5f); }
            AreaHits.Return(hit);
            Fx.Ring(at+Vector3.down*.8f,Kit.Definition.Accent,radius,28,.4f);
        }
        public void Halt(Vector3 at,float radius,float seconds)
        {
            List<Enemy> hit=AreaHits.Rent(); EnemyRegistry.Query(at,radius,hit,true);
            CrossingGuardKit guard=Kit as CrossingGuardKit;
            // A CrossingGuardKit uses its own halt; every other kit stuns instead.
            foreach(Enemy e in hit) if(e.IsAlive) { if(guard!=null) guard.Halt(e,seconds); else e.Stun(seconds); }
            AreaHits.Return(hit);
        }
        public void Mark(Vector3 at,float radius,float seconds)
        {
            List<Enemy> hit=AreaHits.Rent(); EnemyRegistry.Query(at,radius,hit,true);
            // Max keeps an existing longer mark rather than shortening it.
            foreach(Enemy e in hit) if(e.IsAlive) e.MarkedUntil=Mathf.Max(e.MarkedUntil,Time.time+seconds);
            AreaHits.Return(hit);
            Fx.Ring(at+Vector3.down*.8f,RepoManKit.Spectral,radius,24,.4f);
        }

        // Buffs that end on their own, so the caster doesn't have to remember them.
        struct BuffLeft{ public StatType Stat; public float Amount; public float Until; }
        /// <summary>
        /// The capacity matches the cap of four in Buff.
        /// </summary>
        readonly List<BuffLeft> buffs=new List<BuffLeft>(4);
        public void Buff(StatType stat,float amount,float seconds)
        {
            // A fifth buff running at the same time is dropped, not queued.
            if(buffs.Count>=4) return;
            Player.Stats.AddPercent(stat,amount); buffs.Add(new BuffLeft{Stat=stat,Amount=amount,Until=Time.time+seconds});
        }
        public void CollectXp(Vector3 at,float radius)
        {
            float r2=radius*radius;
            // Distance is measured flat, ignoring height, and only gems strictly inside the radius
            // are magnetized.
            foreach(XpGem g in XpGem.Active){ Vector3 d=g.transform.position-at; if(d.x*d.x+d.z*d.z<r2) g.Magnetize(); }
        }
        public void VacuumScrap(Vector3 at,float radius)
        {
            // Only a TrashWizardKit has scrap to add to.
            var kit=Kit as TrashWizardKit; if(kit==null) return;
            var list=ScrapPickup.Active;
            for(int i=list.Count-1;i>=0;i--)
            {
                // Walking backwards with this bound check keeps the index valid if the shared list
                // shrinks during the loop.
                if(i>=list.Count) continue;
                ScrapPickup s=list[i];
                if(!s.OnGround) continue;
                Vector3 d=s.transform.position-at; if(d.x*d.x+d.z*d.z>radius*radius) continue;
                s.Consume(); kit.AddScrap();
            }
        }
        public void LightGas(Vector3 at,float radius)
        {
            var list=GasCloud.Active;
            for(int i=list.Count-1;i>=0;i--)
            {
                if(i>=list.Count) continue;
                GasCloud g=list[i];
                Vector3 d=g.transform.position-at; if(d.x*d.x+d.z*d.z>=radius*radius) continue;
                // Each cloud's lighting delay grows with its list index (0.10 for index 0, 0.20
                // for index 2), so the clouds go off in a stagger.
                g.Light(Element.Fire,.10f+.05f*i);
            }
            Fx.Ring(at+Vector3.down*.8f,StatusTuning.BurnColor,radius,28,.35f);
        }
        public void Photo(Vector3 at,Vector3 dir)
        {
            var weapon=Player.Weapons.Get(typeof(SayCheeseWeapon)) as SayCheeseWeapon;
            if(weapon==null) return;
            // A near-zero flat direction falls back to the player's facing.
            dir.y=0f; if(dir.sqrMagnitude<.01f) dir=Player.transform.forward;
            // The flash reaches 70% of the weapon's range and uses the weapon's own cone and
            // damage.
            weapon.Flash(at,dir.normalized,weapon.Range*.7f,weapon.HalfCone,weapon.FlashDamage,true,false);
            if(Kit is PhotographerKit photo) photo.Pop(0.8f);
        }
        public void Slow(Vector3 at,float radius,float amount,float seconds)
        {
            List<Enemy> hit=AreaHits.Rent(); EnemyRegistry.Query(at,radius,hit,true);
            foreach(Enemy e in hit) if(e.IsAlive) e.Slow(amount,seconds);
            AreaHits.Return(hit);
            Fx.Ring(at+Vector3.down*.8f,Kit.Definition.Accent,radius,32,.3f);
            Fx.Ring(at+Vector3.down*.8f,Kit.Definition.Accent,radius*.55f,20,.25f);
        }
        public void ExposeToughest(Vector3 at,float radius,float bonus,float seconds)
        {
            List<Enemy> hit=AreaHits.Rent(); EnemyRegistry.Query(at,radius,hit,true);
            Enemy pick=null;
            // Dormant enemies are never chosen.
            foreach(Enemy e in hit) if(e.IsAlive&&!e.Dormant&&(pick==null||Tougher(e,pick))) pick=e;
            AreaHits.Return(hit);
            if(pick==null) return;
            pick.Expose(bonus,seconds);
            Fx.Ring(pick.FeetPosition+Vector3.up*.1f,Kit.Definition.Accent,pick.Radius+.8f,20,.4f);
            DamagePopups.Spawn(pick.Position+Vector3.up*(pick.HalfHeight+.6f),"MARKED",Kit.Definition.Accent,1.1f);
        }
        /// <summary>
        /// A boss beats a non-boss and an elite beats a non-elite; only then does higher max health
        /// decide, and a tie keeps the earlier pick.
        /// </summary>
        static bool Tougher(Enemy a,Enemy b){ if(a.IsBoss!=b.IsBoss) return a.IsBoss; if(a.IsElite!=b.IsElite) return a.IsElite; return a.MaxHealth>b.MaxHealth; }

        // Guard cancels the next hit taken before it runs out, then hands
        // absorbing back to whatever held it before.
        public void Guard(float seconds)
        {
            PlayerHealth hp=Player.Health; if(hp==null) return;
            guardUntil=Time.time+seconds;
            // The previous hook is saved only when the guard hook isn't already installed, so
            // calling Guard again just extends the time and never chains the guard to itself.
            if(hp.Absorb!=guardAbsorb){ guardNext=hp.Absorb; hp.Absorb=guardAbsorb; }
        }
        float GuardHit(float dealt)
        {
            // After expiry the hook stays installed and forwards each hit to the saved hook, or
            // returns the hit unchanged if there is none.
            if(Time.time>=guardUntil) return guardNext!=null?guardNext(dealt):dealt;
            // One blocked hit uses up the guard.
            guardUntil=0f;
            Fx.Burst(FxKind.Spark,Player.Position+Vector3.up*.4f,Kit.Definition.Accent,14,4f,.12f,.35f,.4f);
            DamagePopups.Spawn(Player.Position+Vector3.up*2.2f,"BLOCKED",Kit.Definition.Accent,1.1f);
            Sfx.Play(SfxId.Buzz,.5f,1.4f,.06f);
            return 0f;
        }

        // Blink is a skim: up to the range, stopped where an enemy is, with a
        // trail left on the way.
        public Vector3 Skim(Vector3 from,Vector3 dir,float range)
        {
            dir.y=0f; if(dir.sqrMagnitude<.01f) dir=Player.transform.forward; dir.Normalize();
            float to=range;
            // Probes each whole unit for an enemy within 1 unit and stops at the first one found:
            // with a range of 5 and an enemy near 3 units out, the skim ends at 3.
            for(float d=1f;d<=range;d+=1f) if(AreaHits.Nearest(from+dir*d,1f)!=null) { to=d; break; }
            // Sparks start at 0.5 and repeat every 0.75 up to the stopping distance.
            for(float d=.5f;d<to;d+=.75f) Fx.Burst(FxKind.Spark,from+dir*d,Kit.Definition.Accent,1,.4f,.1f,.25f,.1f);
            Sfx.Play(SfxId.Whoosh,.35f,1.3f,.06f);
            return from+dir*to;
        }
        public void Brood(Vector3 at,int count,float radius,float dose)
        {
            // Only an ExterminatorKit can infest.
            var kit=Kit as ExterminatorKit; if(kit==null) return;
            List<Enemy> hit=AreaHits.Rent(); EnemyRegistry.Query(at,radius,hit,true);
            for(int n=0;n<count;n++)
            {
                // The nearest bodies that are not already picked, one per count.
                int best=-1; float bd=float.MaxValue;
                for(int i=0;i<hit.Count;i++)
                {
                    Enemy e=hit[i]; if(e==null||!e.IsAlive||e.Dormant) continue;
                    float d=(e.Position-at).sqrMagnitude; if(d<bd){ best=i; bd=d; }
                }
                // Stops early once fewer valid enemies remain than count.
                if(best<0) break;
                Enemy pick=hit[best]; hit[best]=null;   // one colony each, not one twice
                kit.Infest(pick,dose);
                Fx.Burst(FxKind.Debris,pick.Position,ExterminatorKit.Toxic,6,2.5f,.06f,.5f,.1f);
            }
            AreaHits.Return(hit);
            Fx.Burst(FxKind.Debris,at,new Color(.1f,.1f,.08f),10,4f,.06f,.5f,.1f);
            Sfx.Play(SfxId.Skitter,.4f,1.2f,.06f);
        }

        // ---------------------------------------------------------------
        // Every grave in range throws a bone at the enemy nearest to it.
        public void BoneSalute(Vector3 at,float radius)
        {
            GraveDiggerKit dig=Kit as GraveDiggerKit; if(dig==null) return;
            List<OpenGrave> graves=dig.Graves;
            for(int g=0;g<graves.Count;g++)
            {
                OpenGrave grave=graves[g];
                if(grave==null) continue;
                Vector3 off=grave.Position-at; off.y=0f;
                if(off.sqrMagnitude>radius*radius) continue;
                // Each grave picks its own nearest enemy within 7, so several graves may throw at
                // the same one.
                Enemy pick=AreaHits.Nearest(grave.Position,7f);
                if(pick==null) continue;
                BoneLob.Throw(grave.Position+Vector3.up*.5f,pick.FeetPosition,dig.BoneDamage,dig.PlayerStats);
            }
        }
        /// <summary>
        /// Both are empty until Start assigns them from the kit's perk list.
        /// </summary>
        public string PathA{get;private set;}=""; public string PathB{get;private set;}="";
        readonly List<Pending> mines=new List<Pending>(8);
        /// <summary>
        /// When is the Time.time at which Update sets the mine off.
        /// </summary>
        struct Pending { public Vector3 At; public float Radius,Damage,When; }
    }
}
