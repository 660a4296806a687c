/*
 * Dresses a gate warden and animates it each frame. Build creates the component, links it to the
 * warden and calls Dress, which lays out the chain links, the key ring, two lights and the list of
 * ward box colliders. Update runs only while the current stage director is an OpenStageDirector.
 * Each frame it moves the keys to the living warden or to the ground, hangs the chain between
 * padlock and keys, and drives snoring, z's, jingles and stirring. It also rattles the gate,
 * shakes its door, and spawns and fades ripples on nearby wards. The gate's rattle time is shared
 * by the chain's wave and the warden's delayed reaction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The dressing around a gate warden: the chain from the gate's padlock to the keys it
    // carries, its snoring and stirring, the gate rattling under the player's push, and the
    // shimmer of the ward barriers the player brushes against.
    public class WardenPost : MonoBehaviour
    {
        public OpenStageDirector.Warden warden;

        [Tooltip("The padlock on the gate (it sinks with the portcullis).")]
        public Transform padlock;

        [Tooltip("The ground under the padlock.")]
        public float gateGround;

        [Tooltip("From the gate toward the walled side.")]
        public Vector3 inside=Vector3.forward;

        public float gateWidth=8f;

        [Tooltip("Which way it faces while it sleeps (toward the road).")]
        public float restYaw=180f;

        /// <summary>
        /// Height of one chain link at scale 1. Dress divides the chain's rest length by it to get
        /// the link count, and UpdateChain uses it to stretch each link.
        /// </summary>
        const float LinkLength=0.768f;
        const float LinkScale=1.6f;
        /// <summary>
        /// Ranges are world distances from the warden's head to the player. Stirring starts at 24
        /// and rearms only beyond 32, so one approach gives one stir.
        /// </summary>
        const float SnoreRange=60f;
        const float JingleRange=30f;
        const float StirRange=24f;

        static readonly Color KeyGold=PropKit.Glow(PropKit.Hex(0xFFC845));
        static readonly Color Brass=PropKit.Hex(0xA67C2A);
        static readonly Color BrassDark=PropKit.Hex(0x6B4D17);
        static readonly Color Iron=PropKit.Hex(0x2A2A2F);
        static readonly Color IronDark=PropKit.Hex(0x18181C);
        static readonly Color Rust=PropKit.Hex(0x4F2D1C);
        static readonly Color SleepBlue=new Color(0.72f,0.82f,1f);
        static readonly Color Ward=new Color(0.78f,0.35f,1f);

        /// <summary>
        /// Baked models shared by every post, keyed by name; ResetStatics empties it.
        /// </summary>
        static readonly Dictionary<string,PropModel> models=new Dictionary<string,PropModel>();

        struct Shimmer
        {
            public Transform t;
            public Material m;
            public float born;
        }

        Transform chainRoot;
        Transform keys;
        Transform[] links;
        /// <summary>
        /// Chain length with slack, fixed in Dress. A shorter span between the ends makes the chain
        /// sag more.
        /// </summary>
        float restLength;
        /// <summary>
        /// Ground point the chain ends at when there is no body. While the warden lives it follows
        /// its feet, so a slain warden's keys stay where it last stood.
        /// </summary>
        Vector3 slackEnd;
        /// <summary>
        /// Whether last frame had a living body. UpdateKeys uses it to play the drop sound once, on
        /// the frame the body goes.
        /// </summary>
        bool hadBody;
        /// <summary>
        /// started and wasSleeping let the first frame record the sleep state without roaring.
        /// </summary>
        bool started;
        bool wasSleeping;
        float nextSnore;
        float nextJingle;
        float nextRattle;
        float nextShimmer;
        /// <summary>
        /// Number of z's still to show after a snore, and when the next is due.
        /// </summary>
        int zLeft;
        float zNext;
        Vector3 doorBase;
        /// <summary>
        /// Player position from the previous frame, used to tell whether the player is moving into
        /// the gate.
        /// </summary>
        Vector3 lastPlayer;
        bool doorBaseSet;
        BoxCollider[] barriers;
        /// <summary>
        /// Warden position from the previous frame, used to turn its speed into key swing.
        /// </summary>
        Vector3 lastKeys;

        /// <summary>
        /// Cleared when the player comes close to a sleeping warden, set again once they are over
        /// 32 away.
        /// </summary>
        bool stirArmed=true;
        float stirUntil=-1f;
        /// <summary>
        /// Starts far in the past, so there is no chain wave or door shake at first and the
        /// three-second re-rattle is already allowed.
        /// </summary>
        float rattleAt=-10f;
        /// <summary>
        /// Time of the warden's pending reaction to a rattle, or -1 when none is pending.
        /// </summary>
        float reactAt=-1f;
        readonly List<Shimmer> shimmers=new List<Shimmer>();

        public static WardenPost Build(Transform parent, OpenStageDirector.Warden w, Transform padlock,
                                       Vector3 inside, float gateWidth, float gateGround, float restYaw)
        {
            WardenPost post=new GameObject("Warden Post ("+w.name+")").AddComponent<WardenPost>();
            post.transform.SetParent(parent,false);
            post.warden=w;
            post.padlock=padlock;
            // Normalized because UpdateGate uses it in dot products as a unit direction.
            post.inside=inside.normalized;
            post.gateWidth=gateWidth;
            post.gateGround=gateGround;
            post.restYaw=restYaw;
            // Gives the warden a link back to this post.
            w.look=post;
            // Dress reads warden, padlock and restYaw, so it must run after they are assigned.
            post.Dress();
            return post;
        }

        void Dress()
        {
            chainRoot=new GameObject("Warden Chain").transform;
            chainRoot.SetParent(transform,false);
            slackEnd=warden.post+Vector3.up*0.1f;
            // Slack is 10% of the straight padlock-to-post distance plus 1.5. Example: a distance
            // of 5 gives a rest length of 7, which needs ceil(7/0.768) = 10 links.
            restLength=Vector3.Distance(padlock.position,slackEnd)*1.1f+1.5f;

            int count=Mathf.CeilToInt(restLength/LinkLength);
            links=new Transform[count];
            PropModel link=VoxelProps.Chain(8);
            for(int i=0;i<count;i++)
            {
                links[i]=VoxelProps.Place(chainRoot,link,padlock.position,0f,LinkScale,false,default(Vector3),"Link");
            }

            keys=VoxelProps.Place(transform,KeyRing(),slackEnd,restYaw,1f,false,default(Vector3),"Warden Keys");
            VoxelProps.AddLight(keys,new Vector3(0f,-0.15f,0f),new Color(1f,0.78f,0.3f),3.5f,1.4f,0.1f);
            VoxelProps.AddLight(padlock,new Vector3(0f,0.4f,-0.5f),new Color(1f,0.78f,0.3f),3.5f,1.4f,0.1f);

            // barriers stays null when the warden has none, and UpdateBarriers then does nothing.
            // Entries that are null or have no BoxCollider are skipped.
            if(warden.barriers!=null)
            {
                List<BoxCollider> found=new List<BoxCollider>();
                foreach(GameObject barrier in warden.barriers)
                {
                    if(barrier!=null)
                    {
                        BoxCollider box=barrier.GetComponent<BoxCollider>();
                        if(box!=null) found.Add(box);
                    }
                }
                barriers=found.ToArray();
            }
            // Lays the links out at once, so they don't sit stacked on the padlock until the first
            // Update.
            UpdateChain(null,0f);
        }

        /// <summary>
        /// Runs at subsystem registration, so the cache is emptied at each play start even if
        /// statics survive between plays.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            models.Clear();
        }

        // Each model is designed and baked once, seeded by its key so it comes out the same
        // every time.
        static PropModel Model(string key, float voxel, System.Action<PropGrid,System.Random> design)
        {
            // The voxel size and design only take effect the first time a key is built. Later
            // calls return the cached model unchanged.
            PropModel model;
            if(models.TryGetValue(key,out model)) return model;
            PropGrid grid=new PropGrid();
            design(grid,new System.Random(key.GetHashCode()));
            PropModel baked;
            models[key]=baked=PropModel.Bake(key,grid,voxel,null);
            return baked;
        }

        public static PropModel KeyRing()
        {
            return Model("WardenKeys",0.05f,(g,r)=>
            {
                // The ring.
                for(int i=0;i<20;i++)
                {
                    float angle=i/20f*3.1415927f*2f;
                    // Twenty voxels on a radius of 3.5 around y = -3, with every fifth one in the
                    // darker brass.
                    g.Set(Mathf.RoundToInt(Mathf.Cos(angle)*3.5f),Mathf.RoundToInt(Mathf.Sin(angle)*3.5f)-3,0,i%5==0?BrassDark:Brass);
                }
                // Three keys hanging off it, the middle one longest.
                for(int k=-1;k<=1;k++)
                {
                    // Keys sit at x = -3, 0 and 3. Each has a small bow with its middle column
                    // erased, a shaft of 9 voxels (12 for the middle key) and gold bits near the
                    // end.
                    int x=k*3;
                    int length=9+(k==0?3:0);
                    g.Box(x-1,-8,-1,x+1,-6,1,Brass);
                    g.Erase(x,-7,-1);
                    g.Erase(x,-7,0);
                    g.Erase(x,-7,1);
                    g.Box(x,-8-length,0,x,-9,0,PropKit.Jitter(Brass,r,1));
                    g.Box(x+1,-8-length,0,x+2,-6-length,0,KeyGold);
                    g.Set(x+2,-4-length,0,KeyGold);
                }
                // One iron voxel above the ring.
                g.Set(0,1,0,Iron);
            });
        }

        public static PropModel Padlock()
        {
            return Model("WardenPadlock",0.1f,(g,r)=>
            {
                // Iron body with darker top and bottom rows and about 12% rust speckle.
                PropKit.BoxVar(g,-4,0,-2,4,7,1,Iron,r,1);
                g.Box(-4,0,-2,4,0,1,IronDark);
                g.Box(-4,7,-2,4,7,1,IronDark);
                PropKit.Speckle(g,-4,0,-2,4,7,1,Rust,0.12f,r);
                // The shackle.
                for(int i=0;i<=12;i++)
                {
                    // Thirteen points on a half circle, 3 wide and 4 tall, standing on the body
                    // from y = 8.
                    float angle=i/12f*3.1415927f;
                    int x=Mathf.RoundToInt(Mathf.Cos(angle)*3f);
                    int y=8+Mathf.RoundToInt(Mathf.Sin(angle)*4f);
                    g.Box(x,y,-1,x,y,0,i%4==0?BrassDark:Brass);
                }
                // The keyhole plate.
                g.Box(-1,3,-3,1,5,-3,BrassDark);
                g.Set(0,4,-3,KeyGold);
                g.Set(0,3,-3,KeyGold);
                g.Set(0,2,-3,KeyGold);
            });
        }

        public static PropModel BrokenSword()
        {
            return Model("BrokenSword",0.06f,(g,r)=>
            {
                Color steel=PropKit.Hex(0x8A8D93);
                Color steelDark=PropKit.Hex(0x5B5E63);
                // Along x, from the hilt outward: grip, pommel voxel, crosswise guard, then a
                // short blade stub. After x = 1 there is a gap before the rest of the blade at x =
                // 4 to 16.
                g.Box(-9,0,-1,-6,0,1,PropKit.Hex(0x3B2A1A));
                g.Box(-10,0,0,-10,0,0,Brass);
                g.Box(-5,0,-3,-5,0,3,Brass);
                g.Box(-4,0,-1,0,0,1,steel);
                g.Set(1,0,0,steelDark);
                g.Box(4,0,-1,15,0,1,PropKit.Jitter(steel,r,1));
                g.Set(16,0,0,steel);
                g.Set(3,0,1,steelDark);
                PropKit.Speckle(g,4,0,-1,15,0,1,Rust,0.12f,r);
            });
        }

        void Update()
        {
            // Stops while paused. This also keeps UpdateKeys from dividing by a zero delta.
            if(Time.deltaTime<=0f) return;
            if(!(StageDirector.Current is OpenStageDirector open)) return;

            Player player=Player.Instance;
            // A dead or missing enemy counts as no body for the rest of the frame.
            Enemy enemy=warden.enemy!=null && warden.enemy.IsAlive? warden.enemy: null;
            bool sleeping=enemy!=null && enemy.Dormant && open.WardensSleep;

            // The keys move first because UpdateChain hangs the chain from their new position.
            UpdateKeys(enemy);
            UpdateChain(enemy,Time.time-rattleAt);
            UpdateVoice(open,enemy,sleeping,player);
            if(player!=null)
            {
                Vector3 position=player.Position;
                UpdateGate(open,enemy,sleeping,position);
                UpdateBarriers(position);
                lastPlayer=position;
            }
            FadeShimmers();

            // Roar once when the wardens wake while this gate is still shut.
            bool wardensSleep=open.WardensSleep;
            if(!started)
            {
                started=true;
                wasSleeping=wardensSleep;
            }
            // Only a change from sleeping to awake triggers the roar, and only if the warden lives
            // and its gate is shut. If wardens are already awake on the first frame, there is no
            // roar.
            if(wasSleeping && !wardensSleep && !warden.slain && !warden.GateOpen)
            {
                Sfx.PlayAt(SfxId.Roar,warden.post+Vector3.up*2f,1f,180f,warden.model==EnemyModel.Gatehound?0.6f:0.75f,25f);
            }
            wasSleeping=wardensSleep;
            // Recorded last so that next frame's UpdateKeys can see the body has just gone.
            hadBody=enemy!=null;
        }

        // Where the warden holds its keys: in the hound's mouth, or at another warden's hip.
        Vector3 Holder(Enemy e)
        {
            // The offset is in the warden's local frame, so the keys turn with it.
            return e.transform.position+e.transform.rotation*(warden.model==EnemyModel.Gatehound
                ? new Vector3(0f,e.HalfHeight*0.3f,e.Radius*0.9f)
                : new Vector3(e.Radius*0.75f,-e.HalfHeight*0.1f,e.Radius*0.35f));
        }

        void UpdateKeys(Enemy e)
        {
            if(e!=null)
            {
                // A slow 8-degree sway plus 3 degrees for each unit per second the warden moved
                // since last frame, capped at 8 units. Walking at 4 adds 12 degrees.
                float swing=Mathf.Sin(Time.time*2.1f)*8f+Mathf.Clamp((e.transform.position-lastKeys).magnitude/Time.deltaTime,0f,8f)*3f;
                keys.SetPositionAndRotation(Holder(e),e.transform.rotation*Quaternion.Euler(swing,0f,swing*0.5f));
                lastKeys=e.transform.position;
                slackEnd=new Vector3(e.FeetPosition.x,e.FeetPosition.y+0.1f,e.FeetPosition.z);
                return;
            }

            // No body: the keys drop where it fell, or lie at the post.
            if(hadBody && warden.slain)
            {
                // hadBody is true only on the first frame without a body, so the drop sounds once.
                Sfx.PlayAt(SfxId.Chain,slackEnd,0.7f,JingleRange,0.8f,6f);
            }
            if(!warden.slain)
            {
                slackEnd=warden.post+Vector3.up*0.1f;
            }
            // With no body the keys lie flat, turned to the rest yaw, just above the end point.
            keys.SetPositionAndRotation(slackEnd+Vector3.up*0.05f,Quaternion.Euler(90f,restYaw,0f));
        }

        // Hang the chain from the padlock to the keys as a sagging curve that never dips
        // below the ground, with a wave running down it just after the gate rattles.
        void UpdateChain(Enemy e, float sinceRattle)
        {
            // The chain hides along with the padlock, for example when the padlock's object is
            // switched off.
            bool visible=padlock!=null && padlock.gameObject.activeInHierarchy;
            if(chainRoot.gameObject.activeSelf!=visible) chainRoot.gameObject.SetActive(visible);
            if(!visible) return;

            Vector3 top=padlock.position+Vector3.up*0.2f;
            Vector3 bottom=e!=null? keys.position+keys.up*0.15f: slackEnd;
            float groundTop=gateGround+0.12f;
            float groundBottom=(e!=null? e.FeetPosition.y: slackEnd.y)+0.12f;
            float span=Vector3.Distance(top,bottom);
            // Sag grows by half of any slack. Example: a rest length of 7 across a span of 5 gives
            // 0.6 + 1 = 1.6. Pulled tighter than the rest length it stays at 0.6, and it is
            // clamped to between 0.15 and 6.
            float sag=Mathf.Clamp(0.6f+Mathf.Max(0f,restLength-span)*0.5f,0.15f,6f);

            Vector3 flat=bottom-top;
            flat.y=0f;
            // When the ends are almost vertically aligned there is no horizontal direction, so
            // world right is used for the sideways wave.
            Vector3 side=flat.sqrMagnitude>0.01f? Vector3.Cross(Vector3.up,flat.normalized): Vector3.right;
            // The wave runs from padlock to keys in 0.7 s. Its strength falls linearly to zero
            // when wave reaches 1.3, about 0.91 s after the rattle.
            float wave=sinceRattle/0.7f;

            int count=links.Length;
            Vector3 previous=top;
            for(int i=0;i<count;i++)
            {
                float t=(i+1f)/count;
                Vector3 point=Point(top,bottom,t,sag,groundTop,groundBottom);
                if(wave<1.3f)
                {
                    // A narrow bump centred where the wave has reached, adding sideways wiggle and
                    // lift.
                    float kick=Mathf.Exp(-(t-wave)*(t-wave)/0.012f)*(1f-wave/1.3f);
                    point+=side*Mathf.Sin(t*40f)*0.25f*kick+Vector3.up*0.45f*kick;
                }
                Vector3 segment=point-previous;
                float length=segment.magnitude;
                Transform link=links[i];
                if(length>0.001f)
                {
                    // Each link sits at the previous point and aims at the next. Every second link
                    // is turned 90 degrees so neighbours cross.
                    link.SetPositionAndRotation(previous,Quaternion.FromToRotation(Vector3.up,segment/length)*Quaternion.Euler(0f,i%2*90f,0f));
                }
                // Links stretch or squash along the chain with the gap they span, limited to 0.3
                // to 1.25 of their length.
                link.localScale=new Vector3(LinkScale,LinkScale*Mathf.Clamp(length/LinkLength,0.3f,1.25f),LinkScale);
                previous=point;
            }
        }

        static Vector3 Point(Vector3 a, Vector3 b, float t, float sag, float groundA, float groundB)
        {
            Vector3 p=Vector3.Lerp(a,b,t);
            // A parabola through both ends that dips by the full sag at the middle. At t = 0.5 and
            // a sag of 1.6, the point drops 1.6.
            p.y-=sag*4f*t*(1f-t);
            // The floor is interpolated between the ground heights at the two ends, so the chain
            // can rest on ground but not pass below it.
            return new Vector3(p.x,Mathf.Max(p.y,Mathf.Lerp(groundA,groundB,t)),p.z);
        }

        void UpdateVoice(OpenStageDirector open, Enemy e, bool sleeping, Player player)
        {
            if(e==null || player==null) return;

            Vector3 head=e.transform.position+Vector3.up*e.HalfHeight*1.1f;
            float distance=(head-player.Position).magnitude;
            bool stirred=Time.time<stirUntil;
            if(!Coop.IsClient)
            {
                // Only non-clients set the sleep flag and turn the warden. A recent stir keeps it
                // awake.
                e.Asleep=sleeping && !stirred;
            }

            // Snore, then a rising trail of z's.
            if(sleeping && !stirred && distance<SnoreRange && Time.time>=nextSnore)
            {
                // A snore every 3.1 to 3.8 s while the player is within range, each followed by
                // three z's.
                nextSnore=Time.time+Random.Range(3.1f,3.8f);
                Sfx.PlayAt(SfxId.Snore,head,0.6f,SnoreRange,warden.model==EnemyModel.Gatehound?0.6f:0.78f,6f);
                zLeft=3;
                zNext=Time.time+0.5f;
            }
            if(zLeft>0 && Time.time>=zNext)
            {
                // z's appear 0.5 s after the snore and then 0.38 s apart. Each rises 0.3 higher,
                // moves 0.35 further right and grows larger; the third is a capital.
                int n=3-zLeft;
                DamagePopups.Spawn(head+Vector3.up*(0.3f*n)+e.transform.right*(0.35f*n),n==2?"Z":"z",SleepBlue,0.9f+0.3f*n);
                zLeft--;
                zNext=Time.time+0.38f;
            }
            // Waking cuts off any z's still queued.
            if(!sleeping) zLeft=0;

            if(distance<JingleRange && Time.time>=nextJingle)
            {
                // The keys jingle every 2.6 to 4 s while the warden is dormant, and every 1.2 to
                // 1.8 s once it is active.
                nextJingle=Time.time+(e.Dormant? Random.Range(2.6f,4f): Random.Range(1.2f,1.8f));
                Sfx.PlayAt(SfxId.Chain,keys.position,0.3f,JingleRange,Random.Range(1.7f,2f),3f);
            }

            // Asleep it turns back to face the road.
            if(sleeping && !stirred && !Coop.IsClient)
            {
                // Turns back at 30 degrees a second, reusing JingleRange as the rate.
                e.transform.rotation=Quaternion.RotateTowards(e.transform.rotation,Quaternion.Euler(0f,restYaw,0f),JingleRange*Time.deltaTime);
            }

            // Stir once as the player comes close; it rearms when they back well off.
            if(sleeping && distance<StirRange && stirArmed)
            {
                stirArmed=false;
                Stir(2.6f);
                return;
            }
            if(distance>32f) stirArmed=true;
        }

        public void Stir(float seconds)
        {
            // Does nothing for a missing or dead warden. It also cancels any z's still queued.
            Enemy e=warden.enemy;
            if(e==null || !e.IsAlive) return;
            stirUntil=Time.time+seconds;
            zLeft=0;
            Sfx.PlayAt(SfxId.Growl,e.transform.position+Vector3.up*e.HalfHeight,0.85f,50f,warden.model==EnemyModel.Gatehound?0.55f:0.65f,6f);
        }

        // Rattle the gate when the player pushes at it from the road side; a moment later
        // the warden reacts.
        void UpdateGate(OpenStageDirector open, Enemy e, bool sleeping, Vector3 p)
        {
            ShortcutDoor shortcut=warden.door;
            // With the gate open or no door to shake, nothing here runs, including any pending
            // reaction.
            if(shortcut==null || shortcut.door==null || warden.GateOpen) return;

            Transform door=shortcut.door;
            if(!doorBaseSet)
            {
                // The door's resting position, captured once. Every shake is an offset from it.
                doorBase=door.position;
                doorBaseSet=true;
            }

            Vector3 offset=p-shortcut.transform.position;
            Vector3 across=Vector3.Cross(Vector3.up,inside);
            // Depth is measured along the inward direction, so the road side is negative. The
            // player counts as at the gate from 1.8 in front of it to 0.4 behind. With a width of
            // 8 they may be up to 4.3 to either side, and from 1 below to 3.5 above.
            float depth=offset.x*inside.x+offset.z*inside.z;
            float sideways=Mathf.Abs(offset.x*across.x+offset.z*across.z);
            bool atGate=depth>-1.8f && depth<0.4f && sideways<gateWidth*0.5f+0.3f && offset.y>-1f && offset.y<3.5f;
            Vector3 moved=p-lastPlayer;
            // Pushing means moving inward at all since last frame.
            bool pushing=moved.x*inside.x+moved.z*inside.z>0.0005f;

            // A player who pushes rattles it at most every 1.1 s. Standing still at the gate
            // rattles it again every 3 s.
            if(atGate && (pushing || Time.time-rattleAt>3f) && Time.time>=nextRattle)
            {
                nextRattle=Time.time+1.1f;
                rattleAt=Time.time;
                reactAt=Time.time+0.55f;
                Sfx.PlayAt(SfxId.Clang,doorBase+Vector3.up*2f,0.7f,45f,0.55f,6f);
                Sfx.PlayAt(SfxId.Chain,padlock.position,0.65f,35f,1.05f,4f);
            }

            float since=Time.time-rattleAt;
            if(since<0.45f)
            {
                // A fast sideways shake of 0.06 with small random hops, fading to nothing over
                // 0.45 s. After that the door is set back on its base once.
                door.position=doorBase+(inside*Mathf.Sin(since*70f)*0.06f+Vector3.up*Random.Range(-0.03f,0.03f))*(1f-since/0.45f);
            }
            else if(door.position!=doorBase)
            {
                door.position=doorBase;
            }

            if(reactAt>0f && Time.time>=reactAt)
            {
                reactAt=-1f;
                // The reaction comes 0.55 s after the rattle and only for a dormant warden. A
                // sleeping one just stirs for 3 s. A dormant one that is not sleeping, because
                // wardens are not sleeping, is handed to RattleWakes.
                if(e!=null && e.Dormant)
                {
                    if(sleeping)
                    {
                        Stir(3f);
                        return;
                    }
                    open.RattleWakes(warden);
                }
            }
        }

        void UpdateBarriers(Vector3 p)
        {
            // Checks at most every 0.3 s, once a ripple has shown.
            if(barriers==null || Time.time<nextShimmer) return;

            Vector3 body=p+Vector3.up*0.5f;
            foreach(BoxCollider barrier in barriers)
            {
                if(barrier==null || !barrier.gameObject.activeInHierarchy) continue;
                Vector3 closest=barrier.ClosestPoint(body);
                Vector3 away=body-closest;
                float distance=away.magnitude;
                // A point inside the box has distance zero and is skipped. Only points within 0.95
                // of the surface show a ripple, and only the first such barrier per check.
                if(distance<0.01f || distance>0.95f) continue;
                nextShimmer=Time.time+0.3f;
                Flare(closest,away/distance);
                return;
            }
        }

        // Show a ripple on the ward where the player touches it; at most four live at once,
        // the oldest being reused.
        void Flare(Vector3 at, Vector3 normal)
        {
            Shimmer shimmer;
            // Shimmers are appended when used, so the first in the list is the oldest.
            if(shimmers.Count>=4)
            {
                shimmer=shimmers[0];
                shimmers.RemoveAt(0);
            }
            else
            {
                GameObject quad=GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name="Ward Shimmer";
                // The collider is removed so the ripple doesn't block anything. If the sprite
                // shader can't be found, an unlit material is used instead.
                Destroy(quad.GetComponent<Collider>());
                quad.transform.SetParent(transform,false);
                Shader shader=Shader.Find("Sprites/Default");
                Material material=shader!=null? new Material(shader): new Material(Prims.UnlitMat(Ward));
                material.mainTexture=Shapes.SoftDot;
                quad.GetComponent<MeshRenderer>().sharedMaterial=material;
                shimmer=new Shimmer{t=quad.transform,m=material};
            }
            shimmer.t.gameObject.SetActive(true);
            // Placed 0.05 off the ward toward the player and turned to face along the surface
            // normal.
            shimmer.t.SetPositionAndRotation(at+normal*0.05f,Quaternion.LookRotation(-normal));
            shimmer.born=Time.time;
            shimmers.Add(shimmer);
            Sfx.PlayAt(SfxId.Zap,at,0.3f,25f,0.45f,4f);
        }

        void FadeShimmers()
        {
            foreach(Shimmer shimmer in shimmers)
            {
                if(!shimmer.t.gameObject.activeSelf) continue;
                // Each ripple lives 0.7 s, growing from 1.6 to 3.2 across. Its alpha falls as 0.85
                // times the square of the remaining life, so halfway it is about 0.21. Hidden
                // ripples stay in the list for reuse.
                float age=(Time.time-shimmer.born)/0.7f;
                if(age>=1f)
                {
                    shimmer.t.gameObject.SetActive(false);
                }
                else
                {
                    shimmer.t.localScale=Vector3.one*Mathf.Lerp(LinkScale,3.2f,age);
                    Color c=Ward;
                    c.a=0.85f*(1f-age)*(1f-age);
                    shimmer.m.color=c;
                }
            }
        }

        void OnDestroy()
        {
            foreach(Shimmer shimmer in shimmers)
            {
                // The quads are children and are destroyed with this object, but materials made
                // with new Material belong to no object and need their own Destroy.
                if(shimmer.m!=null) Destroy(shimmer.m);
            }
        }
    }
}
