/*
 * Runs a temporary beacon building that, after a boot-up delay, drops a batch of drones by pod,
 * hands them to a lord that keeps them working around it, and tallies what they deliver against a
 * quota. Tick drives the whole lifetime: deployment at tick 600, then a casualty check every 60
 * ticks and a periodic depletion check, until the 60000-tick limit. Subclasses supply the drone
 * kind, quota, target search, per-hit work and depletion logic, and drones report back through
 * DumpInventory, OnWorkComplete and OnCombatKill. Each of the four end handlers calls Depart,
 * which sends the lord a Retreat memo and removes the beacon.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace AutoBeacon
{
    public abstract class Building_AutoBeacon : Building
    {
        // 配置常量
        protected const int BootUpTime = 600; 
        /// <summary>
        /// Damage is absorbed while ticksSinceSpawn is below this, which covers boot-up plus 300
        /// ticks after deployment at 600.
        /// </summary>
        protected const int InvulnerableDuration = 900; 

        // 寿命常量
        protected const int MaxDuration = 60000; 

        // 战损中断阈值
        protected const float RetreatCasualtyThreshold = 0.6f; 

        /// <summary>
        /// Progress toward Quota, raised by whole stack counts in DumpInventory or by one in
        /// OnWorkComplete.
        /// </summary>
        protected int collectedAmount = 0;
        protected int ticksSinceSpawn = 0;
        protected bool hasDeployed = false;
        /// <summary>
        /// Recomputed from deployedDrones on each CheckCasualties rather than counted up on each
        /// death.
        /// </summary>
        protected int deadDroneCount = 0;
        /// <summary>
        /// Consecutive depletion scans that found nothing; the subclasses reset it on any find and
        /// end the beacon at three.
        /// </summary>
        protected int noResourcesFoundCount = 0;
        protected List<Pawn> deployedDrones = new List<Pawn>();
        protected Lord myLord;
        /// <summary>
        /// Rerolled in DeployWorkers with a 10% chance of true; subclasses read it in OnWorkHit and
        /// OnCombatKill to choose raid behaviour.
        /// </summary>
        public bool isBadBeacon = true;
        /// <summary>
        /// Set by Comp_BeaconDeployer for beacons placed from the relic; this class only saves it.
        /// </summary>
        public bool isManuallyConfigured = false;

        /// <summary>
        /// 配额：默认 500，子类可覆盖
        /// </summary>
        protected virtual int Quota => 500;

        /// <summary>
        /// 单位数量：默认 5，子类可覆盖（采集型需要更多）
        /// </summary>
        protected virtual int MaxDrones => 5;

        /// <summary>
        /// 耗尽宽限期：部署后等待多久才开始检查资源是否耗尽（默认 1800 = 30秒）
        /// </summary>
        protected virtual int DepletionGraceTicks => 1800;

        /// <summary>
        /// 获取要部署的 Pawn 种类
        /// </summary>
        protected virtual PawnKindDef GetPawnKind()
        {
            return PawnKindDefOf.Mech_Scyther;
        }

        /// <summary>
        /// 获取当前部署状态的消息文本（供子类自定义）
        /// </summary>
        protected virtual string DeployMessage => "正在部署工作单位...";

        /// <summary>
        /// 达成配额后的处理
        /// </summary>
        protected virtual void OnSuccess()
        {
            Find.LetterStack.ReceiveLetter("配额达标", $"信标任务完成。\n进度：{collectedAmount}/{Quota}", LetterDefOf.PositiveEvent, this);
            Depart("配额达标");
        }

        /// <summary>
        /// 时间耗尽后的处理
        /// </summary>
        protected virtual void OnTimeExpired()
        {
            Find.LetterStack.ReceiveLetter("信标时间耗尽", $"信标运行时间已达上限。\n进度：{collectedAmount}/{Quota}", LetterDefOf.NeutralEvent, this);
            Depart("时间耗尽");
        }

        /// <summary>
        /// 战损过高时的处理
        /// </summary>
        protected virtual void OnCriticalCasualties()
        {
            Find.LetterStack.ReceiveLetter("信标任务中断", $"遭遇激烈抵抗（战损 {deadDroneCount}/{MaxDrones}）。\n剩余单位正在撤离。", LetterDefOf.NegativeEvent, new TargetInfo(Position, Map));
            Depart("战损过高");
        }

        /// <summary>
        /// 资源枯竭时的处理
        /// </summary>
        protected virtual void OnResourceDepletion()
        {
            Find.LetterStack.ReceiveLetter("资源枯竭", $"范围内无可采集目标。\n进度：{collectedAmount}/{Quota}", LetterDefOf.NeutralEvent, this);
            Depart("资源枯竭");
        }

        /// <summary>
        /// 返回时 pawn 倾倒物资到信标位置
        /// 子类可覆盖此方法来自定义倾倒逻辑
        /// </summary>
        public virtual void DumpInventory(Pawn drone)
        {
            // Pawns without an inventory tracker add nothing to progress.
            if (drone.inventory == null) return;

            // 记录收集数量并销毁（不掉落物品）
            int totalDumped = 0;
            // Copying the container first lets items be destroyed without changing the collection
            // being iterated.
            var itemsToDump = new List<Thing>(drone.inventory.innerContainer);
            foreach (var item in itemsToDump)
            {
                // Items count by stack size and are vanished, so a 28-unit stack adds 28 to
                // progress and nothing reaches the map.
                totalDumped += item.stackCount;
                item.Destroy(DestroyMode.Vanish);
            }

            collectedAmount += totalDumped;

            // 检查是否达成配额
            if (collectedAmount >= Quota)
            {
                // Success fires on the delivery that crosses the quota, e.g. 480 plus a 35-unit
                // stack gives 515 >= 500.
                OnSuccess();
            }
        }

        /// <summary>
        /// 工作完成时调用，用于追踪配额进度
        /// </summary>
        public virtual void OnWorkComplete()
        {
            // Counts one unit per finished task; with the hunting beacon's quota of 5, each kill
            // is a fifth of the goal.
            collectedAmount++;

            // 检查是否达成配额
            if (collectedAmount >= Quota)
            {
                OnSuccess();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref collectedAmount, "collectedAmount", 0);
            Scribe_Values.Look(ref ticksSinceSpawn, "ticksSinceSpawn", 0);
            Scribe_Values.Look(ref hasDeployed, "hasDeployed", false);
            Scribe_Values.Look(ref deadDroneCount, "deadDroneCount", 0);
            Scribe_Values.Look(ref noResourcesFoundCount, "noResourcesFoundCount", 0);
            // Load defaults mirror the field initializers.
            Scribe_Values.Look(ref isBadBeacon, "isBadBeacon", true);
            Scribe_Values.Look(ref isManuallyConfigured, "isManuallyConfigured", false);
            // Drones and lord are saved as references so they resolve to the objects the map
            // itself saves.
            Scribe_Collections.Look(ref deployedDrones, "deployedDrones", LookMode.Reference);
            Scribe_References.Look(ref myLord, "myLord");
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (!respawningAfterLoad)
            {
                // The power-beam effect plays only on a fresh spawn, not when a save is loaded.
                MoteMaker.MakePowerBeamMote(Position, map);
            }
        }

        protected override void Tick()
        {
            base.Tick();
            ticksSinceSpawn++;

            // 1. 延迟部署（通过 InvulnerableDuration 提供足够的防御窗口）
            if (!hasDeployed && ticksSinceSpawn >= BootUpTime)
            {
                DeployWorkers();
                // hasDeployed is set even if DeployWorkers returned early, so deployment is
                // attempted only once.
                hasDeployed = true;
            }

            // 2. 寿命与耗尽检测
            if (hasDeployed)
            {
                if (ticksSinceSpawn >= MaxDuration)
                {
                    // OnTimeExpired reaches Depart, which destroys the spawned beacon, so ticking
                    // stops here.
                    OnTimeExpired();
                }
                else
                {
                    // 2.1 战损检查
                    if (ticksSinceSpawn % 60 == 0)
                    {
                        // Losses are checked once per 60 ticks rather than every tick.
                        CheckCasualties();
                    }

                    // 2.2 耗尽检查（开局 30 秒宽限）
                    if (Spawned && ticksSinceSpawn >= BootUpTime + DepletionGraceTicks &&
                        ticksSinceSpawn % BootUpTime == 0)
                    {
                        // With the default grace this runs on multiples of 600 from tick 2400 (600
                        // + 1800): 2400, 3000, 3600, so three empty scans end the beacon at tick
                        // 3600 at the earliest.
                        CheckResourceDepletion();
                    }
                }
            }
        }

        /// <summary>
        /// 部署工作单位 (通过 Lord 系统)
        /// </summary>
        protected virtual void DeployWorkers()
        {
            // No second batch is generated while drones are already recorded.
            if (deployedDrones.Count > 0) return;

            PawnKindDef kind = GetPawnKind();
            if (kind == null) return;

            // One batch in ten is hostile; this roll replaces the saved default.
            isBadBeacon = Rand.Chance(0.1f);

            if (isBadBeacon)
            {
                Messages.Message("信标启动异常：检测到异常工作单元。该批单位可能执行掠夺协议。",
                                 MessageTypeDefOf.ThreatSmall);
            }
            else
            {
                Messages.Message(DeployMessage, MessageTypeDefOf.NeutralEvent);
            }

            List<Thing> things = new List<Thing>();
            for (int i = 0; i < MaxDrones; i++)
            {
                try
                {
                    // Pawns are generated without a faction request; exceptions are swallowed, so
                    // the batch can come out smaller than MaxDrones.
                    Pawn drone = PawnGenerator.GeneratePawn(kind, null);
                    if (drone != null)
                    {
                        things.Add(drone);
                        deployedDrones.Add(drone);
                    }
                }
                catch { }
            }

            if (things.Count > 0)
            {
                // The generated batch lands in drop pods around the beacon's cell.
                DropPodUtility.DropThingsNear(Position, Map, things,
                    110, false, false, true, true, true, null);

                // 直接使用小组逻辑
                var pawns = things.OfType<Pawn>().ToList();
                if (pawns.Count > 0)
                {
                    LordJob_AutoTask job = new LordJob_AutoTask(this);
                    // The lord takes the first drone's faction, or the mechanoid faction if that
                    // drone has none.
                    Faction faction = pawns[0].Faction ?? Faction.OfMechanoids;
                    // The lord job holds this beacon, which its work toil hands to every drone as
                    // its duty focus.
                    myLord = LordMaker.MakeNewLord(faction, job, Map, pawns);
                }
            }
        }

        /// <summary>
        /// 默认目标搜索（空实现，由子类重写）
        /// </summary>
        public virtual Thing FindWorkTarget(Pawn pawn)
        {
            return null;
        }

        /// <summary>
        /// 创建工作任务（由子类重写）
        /// </summary>
        public virtual Job CreateWorkJob(Pawn pawn, Thing target)
        {
            // The default job targets the chosen thing with the beacon as second target; the
            // hunting variant substitutes its own job def.
            return JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("AutoBeacon_Gather"), target, this);
        }

        /// <summary>
        /// 当工作单位对目标造成伤害时调用
        /// 返回值：true = 目标已被摧毁/移除; false = 目标尚未摧毁
        /// </summary>
        public virtual bool OnWorkHit(Thing target, Pawn pawn)
        {
            // Subclasses apply one hit here and return true once the target is finished; the base
            // does nothing and reports false.
            return false;
        }

        /// <summary>
        /// 战斗击杀钩子
        /// </summary>
        public virtual void OnCombatKill(Pawn victim, Pawn killer)
        {
            // 默认空实现，子类按需覆盖
        }

        /// <summary>
        /// 检查资源是否耗尽（空实现，由子类重写）
        /// </summary>
        protected virtual void CheckResourceDepletion()
        {
        }

        protected virtual void CheckCasualties()
        {
            int alive = 0;
            foreach (var d in deployedDrones)
            {
                // Null, dead or destroyed entries all count as losses.
                if (d != null && !d.Dead && !d.Destroyed) alive++;
            }
            deadDroneCount = deployedDrones.Count - alive;

            // The denominator is MaxDrones, not the number of drones actually generated.
            float casualtyRate = (float)deadDroneCount / MaxDrones;
            if (casualtyRate >= RetreatCasualtyThreshold)
            {
                OnCriticalCasualties();
            }
        }

        protected virtual void Depart(string reason)
        {
            if (myLord != null)
            {
                // The Retreat memo triggers the lord's transition from working to leaving the map.
                myLord.ReceiveMemo("Retreat");
            }
            // The drones are no longer tracked once ordered to retreat.
            deployedDrones.Clear();

            if (Spawned)
            {
                MoteMaker.ThrowText(DrawPos, Map, "信标离线", Color.cyan);
                // Vanish removes the beacon without leaving debris.
                Destroy(DestroyMode.Vanish);
            }
            Messages.Message("信标已离线：" + reason, MessageTypeDefOf.NeutralEvent);
        }


        public override void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (myLord != null)
            {
                // Destruction by damage also sends the drones away instead of leaving them working
                // for a dead beacon.
                myLord.ReceiveMemo("Retreat");
            }
            base.Kill(dinfo, exactCulprit);
        }

        public override void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            // Immunity
            if (ticksSinceSpawn < InvulnerableDuration)
            {
                // Inside the window all damage is absorbed and base damage handling is skipped.
                absorbed = true;
                return;
            }

            base.PreApplyDamage(ref dinfo, out absorbed);
        }

        public override string GetInspectString()
        {
            int ticksRemaining = MaxDuration - ticksSinceSpawn;
            // 2500 ticks make one in-game hour and division truncates, so 59400 remaining ticks
            // shows 23 hours.
            string timeStr = ticksRemaining > 0 ? (ticksRemaining / 2500).ToString() + "小时" : "即将结束";
            // Mode stays hidden until deployment, since the hostile roll happens then.
            string modeStr = hasDeployed ? (isBadBeacon ? "掠夺模式" : "协助模式") : "分析中...";
            
            // Active units are MaxDrones minus the casualty count from the latest check.
            string customInfo = 
                $"模式：{modeStr}\n" +
                $"进度：{collectedAmount}/{Quota}\n" +
                $"活跃单位：{MaxDrones - deadDroneCount}/{MaxDrones}\n" + 
                $"剩余时间：{timeStr}";

            string baseInfo = base.GetInspectString();
            if (!string.IsNullOrEmpty(baseInfo))
                return baseInfo + "\n" + customInfo;
            return customInfo;
        }
    }
}
