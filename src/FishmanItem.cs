/*
 * Adds seven custom creatures to the game's item registry and FishNet networking by cloning
 * existing attacking-fish prefabs, spawns tuned copies during waves, and draws their own model in
 * place of the cloned visuals. Register must run once GameInfo's spawnable map is filled and a
 * NetworkManager exists. RegisterOne clones each prefab under a hidden storage object, rewrites
 * private fields by reflection, and adds the clone to three GameInfo maps and a network prefab
 * collection. Spawn reads the shared Prefabs map, so it returns null for a kind that has not been
 * registered yet. FishmanVisual builds the mesh, material and box hitboxes once on the prefab,
 * then scales, turns and tints the model each frame.
 */
using FishNet;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FishmenInvasionMod
{
    public static class FishmanItem
    {
        /// <summary>
        /// True once Prefabs holds one entry per name, which is seven; Register then returns at
        /// once, so calling it again does nothing.
        /// </summary>
        public static bool Ready=>Prefabs.Count==Names.Length;
        public static readonly Dictionary<FishmanKind,AttackingFish> Prefabs=new Dictionary<FishmanKind,AttackingFish>();
        /// <summary>
        /// The array position equals the FishmanKind integer value; Register and RegisterOne treat
        /// kinds from Deepjaw onward as bosses.
        /// </summary>
        static readonly string[] Names={"Fishman","Fishman Brute","Fishman Leaper","Deepjaw","Barnacle Colossus","Tidecaller","Puffer Titan"};
        static GameObject storage;
        /// <summary>
        /// Needs both a listed ID and a FishmanVisual component, so an unrelated item that shares
        /// an ID does not count.
        /// </summary>
        public static bool Is(Item item)=>item!=null&&Array.IndexOf(Rules.ItemIds,item.ID)>=0&&item.GetComponent<FishmanVisual>()!=null;

        /// <summary>
        /// The kind is the ID's position in Rules.ItemIds; a null item, or an ID missing from the
        /// list (IndexOf gives -1, raised to 0), falls back to Fishman.
        /// </summary>
        public static FishmanKind Kind(Item item)=>item==null?FishmanKind.Fishman:(FishmanKind)Math.Max(0,Array.IndexOf(Rules.ItemIds,item.ID));

        public static string Name(Item item)=>Names[(int)Kind(item)];
        public static void Register()
        {
            if(Ready||InstanceFinder.NetworkManager==null)return;
            // Reads GameInfo's private static ID map; if it is still empty, nothing is loaded yet
            // and Register returns so it can be called again later.
            var items=(Dictionary<byte,Item>)AccessTools.Field(typeof(GameInfo),"_idToSpawnable").GetValue(null);
            if(items.Count==0)return;
            Assets.Load();
            // Throws on any ID clash before anything is cloned, so registration never stops
            // halfway through the loop.
            foreach(byte id in Rules.ItemIds)if(items.ContainsKey(id))throw new Exception("Fishmen Invasion item ID "+id+" is already in use.");
            // Only attacking fish that carry a NetworkObject qualify, because each clone is later
            // added as a spawnable network prefab.
            var candidates=items.Values.OfType<AttackingFish>().Where(x=>x!=null&&x.GetComponent<FishNet.Object.NetworkObject>()!=null).Distinct().ToList();
            // Tries, in order: a boss whose name contains "tuna", any "tuna", any boss, then any
            // candidate.
            var tuna=candidates.FirstOrDefault(x=>x.BossType!=BossType.None&&(x.name??"").IndexOf("tuna",StringComparison.OrdinalIgnoreCase)>=0)??
                candidates.FirstOrDefault(x=>(x.name??"").IndexOf("tuna",StringComparison.OrdinalIgnoreCase)>=0)??
                candidates.FirstOrDefault(x=>x.BossType!=BossType.None)??candidates.FirstOrDefault();
            if(tuna==null)throw new Exception("No vanilla attacking-fish prefab was found.");
            // Unlike tuna, this has no fallback to an arbitrary candidate, so the boss kinds
            // always clone a fish named goblin shark.
            var goblinShark=candidates.FirstOrDefault(x=>x.BossType!=BossType.None&&(x.name??"").IndexOf("goblin",StringComparison.OrdinalIgnoreCase)>=0&&(x.name??"").IndexOf("shark",StringComparison.OrdinalIgnoreCase)>=0)??
                candidates.FirstOrDefault(x=>(x.name??"").IndexOf("goblin",StringComparison.OrdinalIgnoreCase)>=0&&(x.name??"").IndexOf("shark",StringComparison.OrdinalIgnoreCase)>=0);
            if(goblinShark==null)throw new Exception("The vanilla Goblin Shark boss prefab was not found; Fishmen boss registration needs the game's Goblin Shark AI.");
            // The inactive parent keeps the stored clones inactive, and DontDestroyOnLoad keeps
            // them across scene loads.
            storage=new GameObject("Fishmen Invasion prefab storage");storage.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(storage);
            // Kinds below Deepjaw (Fishman, Brute, Leaper) clone the tuna prefab; the rest clone
            // the goblin shark.
            for(int i=0;i<Names.Length;i++)RegisterOne((FishmanKind)i,(FishmanKind)i<FishmanKind.Deepjaw?tuna:goblinShark,items);
            Plugin.Log("Registered Fishmen minions on Tuna AI and all four bosses on Goblin Shark AI.");
        }
        static void RegisterOne(FishmanKind kind,AttackingFish source,Dictionary<byte,Item> ids)
        {
            int index=(int)kind;var prefab=UnityEngine.Object.Instantiate(source,storage.transform);prefab.name=Names[index];
            // Base stats use wave 1 and multiplier 1; Spawn overwrites HP, damage and worth for
            // each new instance.
            AccessTools.Field(typeof(Item),"_id").SetValue(prefab,Rules.ItemIds[index]);AccessTools.Field(typeof(Item),"_cost").SetValue(prefab,0);AccessTools.Field(typeof(Item),"_worth").SetValue(prefab,Rules.Worth(1,kind));
            AccessTools.Field(typeof(Item),"_ignoredBySeagulls").SetValue(prefab,false);AccessTools.Field(typeof(Item),"_ignoredByMoneyNPC").SetValue(prefab,false);
            AccessTools.Field(typeof(Item),"_heldPos").SetValue(prefab,new Vector3(.18f,-.45f,.84f));AccessTools.Field(typeof(Item),"_heldRot").SetValue(prefab,new Vector3(-8,165,82));
            // Boss kinds also get BossType.None here, even though they are cloned from a boss
            // prefab.
            AccessTools.Field(typeof(Creature),"_maxHp").SetValue(prefab,Rules.Health(1,1,kind));AccessTools.Field(typeof(Creature),"_excludeFromJournal").SetValue(prefab,true);AccessTools.Field(typeof(Creature),"_skipRandomizedWeight").SetValue(prefab,true);AccessTools.Field(typeof(Creature),"_ignoreDeathByWater").SetValue(prefab,true);AccessTools.Field(typeof(Creature),"_bossType").SetValue(prefab,BossType.None);
            // Brute gets a weaker ground pull toward the player (10 against 12); Leaper gets a
            // stronger air pull (12 against 7), and its jump force below is 14 against 8.
            AccessTools.Field(typeof(AttackingFish),"_onHitDamage").SetValue(prefab,Rules.Attack(1,1,kind));AccessTools.Field(typeof(AttackingFish),"_setNewTargetDelay").SetValue(prefab,.35f);AccessTools.Field(typeof(AttackingFish),"_attackInAir").SetValue(prefab,true);AccessTools.Field(typeof(AttackingFish),"_towardsPlayerForce").SetValue(prefab,kind==FishmanKind.Brute?10f:12f);AccessTools.Field(typeof(AttackingFish),"_airTowardsPlayerForce").SetValue(prefab,kind==FishmanKind.Leaper?12f:7f);
            AccessTools.Field(typeof(Fish),"_jumpForce").SetValue(prefab,kind==FishmanKind.Leaper?14f:8f);AccessTools.Field(typeof(Fish),"_jumpOnWater").SetValue(prefab,true);
            // Hides every inherited renderer and collider; the model and box hitboxes that
            // FishmanVisual builds take their place.
            foreach(var r in prefab.GetComponentsInChildren<Renderer>(true))r.enabled=false;foreach(var c in prefab.GetComponentsInChildren<Collider>(true))c.enabled=false;
            var visual=prefab.gameObject.AddComponent<FishmanVisual>();visual.Build(kind);prefab.gameObject.AddComponent<FishmanBrain>().kind=kind;if(kind>=FishmanKind.Deepjaw)prefab.gameObject.AddComponent<FishmanBossDeathEffect>();
            // After the step above, the only enabled renderer is the new model's, so _renderers
            // lists just that one.
            AccessTools.Field(typeof(Item),"_mesh").SetValue(prefab,Assets.Meshes[kind]);AccessTools.Field(typeof(Item),"_inventoryMeshScale").SetValue(prefab,.58f);AccessTools.Field(typeof(Item),"_inventoryMeshPos").SetValue(prefab,new Vector3(0,-.05f,0));AccessTools.Field(typeof(Item),"_inventoryMeshRot").SetValue(prefab,new Vector3(-8,155,0));AccessTools.Field(typeof(Item),"_renderers").SetValue(prefab,visual.GetComponentsInChildren<Renderer>(true).Where(r=>r.enabled).ToList());
            // Each kind uses its own collection ID from Rules.PrefabCollections, and that
            // collection must be empty or registration throws.
            var network=prefab.GetComponent<FishNet.Object.NetworkObject>();network.SetIsSpawnable(true);var collection=InstanceFinder.NetworkManager.GetPrefabObjects<FishNet.Managing.Object.SinglePrefabObjects>(Rules.PrefabCollections[index],true);if(collection.GetObjectCount()!=0)throw new Exception("Fishmen network prefab collection "+Rules.PrefabCollections[index]+" is occupied.");collection.AddObject(network,false,true);
            // Dictionary.Add throws on a duplicate key. The name key is the lowercase kind, e.g.
            // Brute becomes "fishmeninvasion_brute".
            ids.Add(Rules.ItemIds[index],prefab);((Dictionary<byte,Item>)AccessTools.Field(typeof(GameInfo),"_allItems").GetValue(null)).Add(Rules.ItemIds[index],prefab);((Dictionary<string,Item>)AccessTools.Field(typeof(GameInfo),"_nameToSpawnable").GetValue(null)).Add("fishmeninvasion_"+kind.ToString().ToLowerInvariant(),prefab);Prefabs[kind]=prefab;
        }
        public static AttackingFish Spawn(Vector3 position,int wave,float healthMulti,float attackMulti,FishmanKind kind,float size,bool revenge=false)
        {
            if(!Prefabs.TryGetValue(kind,out var source))return null;
            var fish=UnityEngine.Object.Instantiate(source,position,Quaternion.identity,Server.Instance.DynamicObjectsHolder);
            // A revenge spawn gets 1.65 times the health, truncated: 200 becomes 330. Damage below
            // is scaled by 1.35 the same way.
            int health=Rules.Health(wave,healthMulti,kind);if(revenge)health=(int)(health*1.65f);
            // Sets both the maximum and the current synced HP, so the fish spawns at full health.
            AccessTools.Field(typeof(Creature),"_maxHp").SetValue(fish,health);fish._hp.Value=health;
            AccessTools.Field(typeof(AttackingFish),"_onHitDamage").SetValue(fish,(int)(Rules.Attack(wave,attackMulti,kind)*(revenge?1.35f:1f)));
            AccessTools.Field(typeof(Item),"_worth").SetValue(fish,Rules.Worth(wave,kind));
            // The size passed in becomes the synced random weight.
            fish._syncedRandomWeight.Value=size;
            var brain=fish.GetComponent<FishmanBrain>();
            if(brain!=null)brain.Configure(kind,size,revenge,position,wave);
            // After the network spawn, the server owner runs the physics, and the fish is thrown
            // toward the player at 10 horizontally plus 7 upward. If the player is almost straight
            // above or below (flat direction squared ≤ .01), it is not thrown.
            InstanceFinder.ServerManager.Spawn(fish.gameObject);fish.RigidbodySync.ServerSetSyncedSimulator(Server.Instance.Owner);var toward=Plugin.DirectionToPlayer(position);toward.y=0;if(toward.sqrMagnitude>.01f)fish.Rig.linearVelocity=toward.normalized*10+Vector3.up*7;
            return fish;
        }
    }
    public sealed class FishmanVisual : MonoBehaviour
    {
        /// <summary>
        /// model and modelRenderer are set by Build on the prefab; Awake finds them again on
        /// instances.
        /// </summary>
        Transform model;Renderer modelRenderer;MaterialPropertyBlock block;Rigidbody rig;Creature creature;FishmanKind kind;float visualSpin;
        public void Build(FishmanKind value)
        {
            kind=value;var holder=new GameObject("FishmanModel");holder.transform.SetParent(transform,false);var filter=holder.AddComponent<MeshFilter>();filter.sharedMesh=Assets.Meshes[kind];modelRenderer=holder.AddComponent<MeshRenderer>();
            // Uses the URP Lit shader, or Standard if that is missing; the texture goes on both
            // mainTexture and _BaseMap so either shader shows it.
            var material=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard"));material.mainTexture=Assets.Textures[kind];if(material.HasProperty("_BaseMap"))material.SetTexture("_BaseMap",Assets.Textures[kind]);modelRenderer.sharedMaterial=material;BuildHitboxes(holder,Assets.Meshes[kind]);model=holder.transform;
        }
        // Approximate the model's shape with up to 24 hitbox cells: 3 width, 4 height, and 2 depth bands.
        static void BuildHitboxes(GameObject root,Mesh mesh)
        {
            // Sorts each vertex into one cell of a 3×4×2 grid by where it falls inside the mesh
            // bounds.
            Vector3[]v=mesh.vertices;Bounds b=mesh.bounds;const int width=3,height=4,depth=2;
            var groups=new List<Vector3>[width*height*depth];
            for(int i=0;i<groups.Length;i++)groups[i]=new List<Vector3>();
            Vector3 min=b.min,size=b.size;
            foreach(Vector3 point in v)
            {
                // Example: min.x -0.3, size.x 0.6, x 0.1 gives 0.4/0.6*3 = 2. A vertex at max.x
                // gives 3, which is clamped to 2. Max(.001) keeps a flat axis from dividing by
                // zero.
                int w=Mathf.Clamp((int)((point.x-min.x)/Mathf.Max(.001f,size.x)*width),0,width-1);
                int h=Mathf.Clamp((int)((point.y-min.y)/Mathf.Max(.001f,size.y)*height),0,height-1);
                int d=Mathf.Clamp((int)((point.z-min.z)/Mathf.Max(.001f,size.z)*depth),0,depth-1);
                // Flattened index: w changes fastest, then h, then d.
                groups[w+width*(h+height*d)].Add(point);
            }
            // Cells with fewer than 8 vertices get no box.
            foreach(var group in groups)if(group.Count>=8)
            {
                Bounds hit=new Bounds(group[0],Vector3.zero);for(int i=1;i<group.Count;i++)hit.Encapsulate(group[i]);
                // Pads the cell's box by 1% on each side but keeps it inside the mesh bounds.
                Vector3 padding=hit.size*.01f;Vector3 start=Vector3.Max(b.min,hit.min-padding);Vector3 end=Vector3.Min(b.max,hit.max+padding);Vector3 hitSize=end-start;
                // Skips boxes thinner than .03 on any axis.
                if(hitSize.x<.03f||hitSize.y<.03f||hitSize.z<.03f)continue;
                // Boxes sit on the model holder, so their centres and sizes are in the mesh's
                // local space.
                BoxCollider box=root.AddComponent<BoxCollider>();box.center=(start+end)*.5f;box.size=hitSize;
            }
        }
        void Awake()
        {
            rig=GetComponent<Rigidbody>();creature=GetComponent<Creature>();
            // Build's assignments are not copied to instantiated clones, so instances find the
            // child by its name.
            if(model==null)
            {
                model=transform.Find("FishmanModel");if(model!=null)modelRenderer=model.GetComponent<Renderer>();
            }
            // Gets the kind back from the creature's item ID.
            kind=FishmanItem.Kind(creature);
        }
        Vector3 facing=Vector3.forward;
        void LateUpdate()
        {
            if(model==null||modelRenderer==null)return;
            if(creature==null)creature=GetComponent<Creature>();
            if(rig==null)rig=GetComponent<Rigidbody>();
            // A weight clamped to 0.5–3, times 1.035; e.g. a weight of 2 gives a scale of 2.07.
            float scale=1.035f*Mathf.Clamp(creature==null?1:creature.RandomizedWeight,.5f,3);
            model.localScale=Vector3.one*scale;
            // Counts as swimming only when the creature is alive and nobody holds it.
            bool swimming=creature!=null&&!creature.IsDead&&creature.SyncedHolder==null;
            if(swimming)
            {
                // Facing turns only when horizontal speed squared is above .2, so a nearly still
                // fish keeps its last heading. The model floats .78×scale above the body.
                Vector3 v=rig==null?Vector3.zero:rig.linearVelocity;Vector3 flat=v;flat.y=0;if(flat.sqrMagnitude>.2f)facing=Vector3.Slerp(facing,flat.normalized,Time.deltaTime*9f);model.position=transform.position+Vector3.up*(.78f*scale);
                Quaternion rot=Quaternion.LookRotation(facing,Vector3.up);
                // Above a speed squared of 3, the Brute rolls about its forward axis at 430°/s and
                // the Fishman spins about its up axis at 340°/s.
                if(v.sqrMagnitude>3f)
                {
                    if(kind==FishmanKind.Brute){visualSpin+=Time.deltaTime*430f;rot*=Quaternion.AngleAxis(visualSpin,Vector3.forward);}
                    else if(kind==FishmanKind.Fishman){visualSpin+=Time.deltaTime*340f;rot*=Quaternion.AngleAxis(visualSpin,Vector3.up);}
                }
                model.rotation=rot;
            }
            else { model.localPosition=Vector3.zero;model.localRotation=Quaternion.identity; }
            float cook=creature==null?0f:creature.Cookness;
            // Cookness from 0 to 1 blends white into brown; from 1 to 2 it blends brown into near
            // black. E.g. 0.5 gives the midpoint between white and brown.
            Color cookedColor=cook<1?Color.Lerp(Color.white,new Color(.42f,.2f,.08f),Mathf.Clamp01(cook)):Color.Lerp(new Color(.42f,.2f,.08f),new Color(.025f,.018f,.012f),Mathf.Clamp01(cook-1));
            if(block==null)block=new MaterialPropertyBlock();
            // A property block tints this renderer alone and leaves the material unchanged; both
            // _BaseColor and _Color are set so either shader picks up the tint.
            modelRenderer.GetPropertyBlock(block);block.SetColor("_BaseColor",cookedColor);block.SetColor("_Color",cookedColor);block.SetFloat("_Cookness",cook);modelRenderer.SetPropertyBlock(block);
        }
    }
}
