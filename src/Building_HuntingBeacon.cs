/*
 * Hunting beacon variant: scyther drones go after the nearest wild, living, standing animal within
 * 60 cells using a dedicated attack job, and each reported kill adds one toward a quota of five.
 * Assist mode leaves the corpse on the map unforbidden; raid mode vanishes it. Depletion ends the
 * beacon after three consecutive scans find no such animal reachable from the beacon.
 */
using Verse;
using Verse.AI;
using RimWorld;

namespace AutoBeacon
{
    /// <summary>
    /// 狩猎信标：生成 Scyther (Pawn)，进行实体战斗击杀动物
    /// 协助模式 → 动物尸体留地（可拾荒）
    /// 掠夺模式 → 静默摧毁尸体
    /// Quota = 5（任务级进度条）
    /// </summary>
    public class Building_HuntingBeacon : Building_AutoBeacon
    {
        protected override int MaxDrones => 5;
        protected override int Quota => 5;

        protected override PawnKindDef GetPawnKind()
        {
            // 狩猎单位使用战斗型单位
            return DefDatabase<PawnKindDef>.GetNamed("Mech_Scyther", false) ?? PawnKindDefOf.Mech_Scyther;
        }

        protected override string DeployMessage => "正在部署狩猎单位...";

        public override Thing FindWorkTarget(Pawn pawn)
        {
            // 返回动物目标 (Pawn)，不返回 Corpse，让 AI 击杀后再处理尸体
            return GenClosest.ClosestThing_Global(
                Position,
                pawn.Map.mapPawns.AllPawnsSpawned,
                60f,
                t => t is Pawn p && p.RaceProps.Animal
                    && p.Faction == null
                    && !p.Dead && !p.Downed
                    && pawn.CanReserveAndReach(t, PathEndMode.Touch, Danger.Deadly)
            );
        }

        public override Job CreateWorkJob(Pawn pawn, Thing target)
        {
            // Hunting uses its own attack job def in place of the base gather job.
            return JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("AutoBeacon_HuntAttack"), target, this);
        }

        /// <summary>
        /// 动物被击杀后的处理：协助模式保留尸体，掠夺模式摧毁尸体，两者都计入配额
        /// </summary>
        public override void OnCombatKill(Pawn victim, Pawn killer)
        {
            // A null victim returns before counting, so it adds no progress.
            if (victim == null) return;

            if (!isBadBeacon)
            {
                // 协助模式：让动物尸体留在地图上
                Corpse corpse = victim.Corpse;
                if (corpse != null)
                    corpse.SetForbidden(false, true); // 允许被殖民者拾取
            }
            else
            {
                // 掠夺模式：静默摧毁尸体
                if (victim.Corpse != null && !victim.Corpse.Destroyed)
                {
                    victim.Corpse.Destroy(DestroyMode.Vanish);
                }
            }

            // 两种模式都计入配额进度
            OnWorkComplete();
        }

        protected override void CheckResourceDepletion()
        {
            // 0 存量任务：只要范围内没有动物，直接耗尽
            float checkRadius = 60f; // 与 FindWorkTarget 对齐
            // Reachability is tested from the beacon's cell rather than from a drone.
            Thing found = GenClosest.ClosestThing_Global(
                Position,
                Map.mapPawns.AllPawnsSpawned,
                checkRadius,
                t => t is Pawn p && p.RaceProps.Animal
                    && p.Faction == null
                    && !p.Dead && !p.Downed
                    && Map.reachability.CanReach(Position, t, PathEndMode.Touch, TraverseMode.PassDoors, Danger.Deadly)
            );

            if (found == null)
            {
                noResourcesFoundCount++;
                if (noResourcesFoundCount >= 3) // 连续 3 次未找到后裁定
                {
                    OnResourceDepletion();
                }
            }
            else
            {
                // Any find resets the streak, so only three misses in a row count.
                noResourcesFoundCount = 0;
            }
        }
    }
}
