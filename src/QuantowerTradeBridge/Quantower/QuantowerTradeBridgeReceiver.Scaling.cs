/*
 * Turns a leader trade message into follower order legs, scaling the quantity by the profile
 * multiplier and optionally splitting or merging it across a mini/micro contract family. It also
 * fits protective bracket legs to the follower's real opposing positions and decides when a
 * follower's order set must be cancelled and placed again. Rebuilding keeps OrderIdMap and the
 * fallback OCO groups in step with the new follower orders. The symbol helpers strip a root from
 * broker-style names, swap roots within a family and list alternate spellings, so the scaling and
 * matching code can compare symbols that are written differently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TradingPlatform.BusinessLayer;
using TradeBridge.Shared;

namespace QuantowerTradeBridge.Quantower
{
    public sealed partial class QuantowerTradeBridgeReceiver : Strategy
    {
        /// <summary>
        /// Drops every expected-state entry for one leader order on one account: the bare map key
        /// and each per-symbol key built as that key plus a pipe and a symbol.
        /// </summary>
        private void RemoveExpectedOrderKeys(string leaderOrderId, string accountId)
        {
            var prefix = MapKey(leaderOrderId, accountId);
            // The pipe guard keeps a key for another leader id that merely starts with the same
            // text from matching. The keys are copied with ToArray first, so the dictionary is not
            // changed while the query is still enumerating it.
            foreach (var key in ExpectedOrderStates.Keys.Where(key =>
                         key.Equals(prefix, StringComparison.Ordinal) ||
                         key.StartsWith(prefix + "|", StringComparison.Ordinal)).ToArray())
            {
                ExpectedOrderStates.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Compares the follower map keys already stored for this leader order with the keys the
        /// new legs would use, and reports true when the two sets differ.
        /// </summary>
        private bool RequiresOrderSetRebuild(
            string leaderOrderId,
            string accountId,
            IReadOnlyList<ScaledTradeLeg> desiredLegs)
        {
            var mappedKeys = ResolveMappedOrderKeys(leaderOrderId, accountId);
            var desiredKeys = desiredLegs.Select(leg => leg.MapKey).ToArray();

            if (mappedKeys.Count != desiredKeys.Length)
            {
                // When the counts differ, an empty desired set never asks for a rebuild, so mapped
                // orders are left alone rather than cancelled with nothing to place.
                return desiredKeys.Length != 0;
            }

            // Equal counts are compared as sets in both directions. For example, mapped {k|ESZ4}
            // against desired {k|MESZ4} needs a rebuild, but the same keys in another order do
            // not.
            return mappedKeys.Except(desiredKeys, StringComparer.Ordinal).Any() ||
                   desiredKeys.Except(mappedKeys, StringComparer.Ordinal).Any();
        }

        /// <summary>
        /// Replaces the scaled protective legs with one leg per follower position that the
        /// protective order would close. Each such leg is sized to that position's quantity instead
        /// of the scaled leader quantity.
        /// </summary>
        private IReadOnlyList<ScaledTradeLeg> CapProtectiveModifyLegsToFollowerPositions(
            TradeMessage message,
            FollowerAccountProfile profile,
            Account account,
            IReadOnlyList<ScaledTradeLeg> desiredLegs)
        {
            // With missing inputs or no legs there is nothing to cap. A null leg list comes back
            // as an empty array, so callers never receive null.
            if (message == null || profile == null || account == null || desiredLegs == null || desiredLegs.Count == 0)
            {
                return desiredLegs ?? Array.Empty<ScaledTradeLeg>();
            }

            // Only messages accepted by IsBracketLeg are capped; any other message keeps its
            // scaled legs.
            if (!IsBracketLeg(message))
            {
                return desiredLegs;
            }

            // Entity-snapshot qty is authoritative when present. Legacy
            // producers leave PositionSizeSync at its default 0, which is
            // treated as "not provided".
            bool hasLeaderPositionSync = Math.Abs(message.PositionSizeSync) > 0.0000001;
            if (hasLeaderPositionSync)
            {
                // If the protective order covers only part of the leader position, the scaled legs
                // stand. For example, PositionSizeSync of -3 with Quantity 2 returns early, while
                // Quantity 3 goes on to capping.
                var leaderAbsolute = Math.Floor(Math.Abs(message.PositionSizeSync));
                if (message.Quantity < leaderAbsolute)
                {
                    return desiredLegs;
                }
            }
            else
            {
                double leaderNet;
                // With no snapshot quantity, the leader net tracked per instrument plays the same
                // role. If there is no entry, or it is zero, no early return happens and capping
                // goes ahead.
                if (leaderNetPositionsByInstrument.TryGetValue(message.Instrument ?? string.Empty, out leaderNet) &&
                    Math.Abs(leaderNet) > 0.0000001)
                {
                    var leaderNetAbsolute = Math.Floor(Math.Abs(leaderNet));
                    if (message.Quantity < leaderNetAbsolute)
                    {
                        return desiredLegs;
                    }
                }
            }

            var isBuy = IsBuySide(message.Side);
            var positions = GetOpenPositions(account);
            var capped = new List<ScaledTradeLeg>(desiredLegs.Count);

            foreach (var position in positions)
            {
                var symbol = GetSymbol(position);
                var symbolName = symbol?.Name ?? string.Empty;
                if (string.IsNullOrWhiteSpace(symbolName) ||
                    !desiredLegs.Any(leg => SameContractFamily(leg.LegSymbol, symbolName)))
                {
                    continue;
                }

                var signed = SignedPositionSize(position);
                // A sell protective order guards a long (positive) position and a buy guards a
                // short one. Positions on the same side are skipped.
                var opposingPosition = !isBuy && signed > 0 || isBuy && signed < 0;
                if (!opposingPosition)
                {
                    continue;
                }

                // The position's absolute quantity is rounded to 8 decimals, and dust at or below
                // 1e-7 is ignored.
                var positionQty = NormalizeQuantity(Math.Abs(position.Quantity), symbol);
                if (positionQty <= 0.0000001)
                {
                    continue;
                }

                // The copy keeps every field of the leader message except Instrument and Quantity,
                // which come from the follower position.
                var cappedMessage = new TradeMessage
                {
                    MessageID = message.MessageID,
                    Action = message.Action,
                    LeaderOrderID = message.LeaderOrderID,
                    Instrument = symbolName,
                    Side = message.Side,
                    Quantity = positionQty,
                    OrderType = message.OrderType,
                    LimitPrice = message.LimitPrice,
                    StopPrice = message.StopPrice,
                    ParentLeaderOrderID = message.ParentLeaderOrderID,
                    PositionSizeSync = message.PositionSizeSync,
                    TimestampTicks = message.TimestampTicks
                };

                // The leg key uses the same account key plus pipe plus symbol form as
                // BuildScaledLegs, so the capped legs line up with keys produced by scaling.
                capped.Add(new ScaledTradeLeg(cappedMessage, MapKey(message.LeaderOrderID, profile.AccountID) + "|" + symbolName, symbolName));
            }

            // Capped legs win whenever at least one opposing position was found. The audit line is
            // written only when they differ from the scaled plan by symbol family or quantity.
            if (capped.Count > 0)
            {
                if (!LegSetsEquivalent(desiredLegs, capped))
                {
                    Audit(
                        "PROTECTIVE_QTY_POSITION_SYNC account=" + profile.AccountID +
                        " leaderOrder=" + message.LeaderOrderID +
                        " desired=" + DescribeLegs(desiredLegs) +
                        " actual=" + DescribeLegs(capped));
                }

                return capped;
            }

            // A bracket delayed behind an already-arrived opposite
            // entry/scale-in can land after that entry fills. A broker
            // target has no OCA relationship to its stop, so resolving a
            // missing opposite position to the leader's UPDATE quantity
            // inverts the bracket set.
            Audit(
                "PROTECTIVE_QTY_NO_POSITION account=" + profile.AccountID +
                " leaderOrder=" + message.LeaderOrderID +
                " desired=" + DescribeLegs(desiredLegs));
            // No opposing position means no protective legs at all, so the caller gets an empty
            // set instead of the scaled plan.
            return Array.Empty<ScaledTradeLeg>();
        }

        /// <summary>
        /// Treats two leg lists as equal when they have the same count and each left leg has some
        /// right leg in the same symbol or family whose quantity is within 1e-7. Null lists count
        /// as empty, and a null left leg makes the lists unequal.
        /// </summary>
        private static bool LegSetsEquivalent(IReadOnlyList<ScaledTradeLeg> left, IReadOnlyList<ScaledTradeLeg> right)
        {
            left = left ?? Array.Empty<ScaledTradeLeg>();
            right = right ?? Array.Empty<ScaledTradeLeg>();
            if (left.Count != right.Count)
            {
                return false;
            }

            foreach (var leg in left)
            {
                // Matching is not one-to-one: one right leg may serve as the match for several
                // left legs.
                if (leg == null ||
                    !right.Any(other =>
                        other != null &&
                        SameSymbolOrContractFamily(other.LegSymbol, leg.LegSymbol) &&
                        Math.Abs(other.Message.Quantity - leg.Message.Quantity) < 0.0000001))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the names are equal ignoring case, or when they fall into the same contract
        /// family.
        /// </summary>
        private static bool SameSymbolOrContractFamily(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase) ||
                   SameContractFamily(left, right);
        }

        /// <summary>
        /// Two names belong to the same family when their extracted roots are equal, or when both
        /// roots map to a known family with the same mini and micro roots. For example, ESZ4 and
        /// /MESH5:XCME give ES and MES, which share the ES/MES family.
        /// </summary>
        private static bool SameContractFamily(string left, string right)
        {
            var leftRoot = ExtractRootSymbol(left);
            var rightRoot = ExtractRootSymbol(right);
            // An empty root on either side never matches, even when both sides are empty.
            if (string.IsNullOrWhiteSpace(leftRoot) || string.IsNullOrWhiteSpace(rightRoot))
            {
                return false;
            }

            if (leftRoot.Equals(rightRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            ContractFamily leftFamily;
            ContractFamily rightFamily;
            // Roots that are not in the family table only match each other when they are equal.
            return TryGetContractFamily(leftRoot, out leftFamily, out _) &&
                   TryGetContractFamily(rightRoot, out rightFamily, out _) &&
                   leftFamily.MiniSymbol.Equals(rightFamily.MiniSymbol, StringComparison.OrdinalIgnoreCase) &&
                   leftFamily.MicroSymbol.Equals(rightFamily.MicroSymbol, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cancels every follower order mapped to this leader order, forgets their map keys, then
        /// places each desired leg as a new order and points any matching fallback OCO group at the
        /// new order ids.
        /// </summary>
        private void RebuildFollowerOrderSet(
            string leaderOrderId,
            FollowerAccountProfile profile,
            Account account,
            IReadOnlyList<ScaledTradeLeg> desiredLegs,
            string reason)
        {
            Audit(
                "REBUILD_ORDER_SET account=" + profile.AccountID +
                " leaderOrder=" + leaderOrderId +
                " reason=" + reason +
                " desired=" + DescribeLegs(desiredLegs));

            // A failed cancel is audited and the loop moves on, so one bad order does not stop the
            // rest.
            foreach (var order in ResolveMappedOrders(leaderOrderId, profile.AccountID))
            {
                try
                {
                    var result = Core.Instance.CancelOrder(order);
                    Audit("REBUILD_CANCEL account=" + profile.AccountID + " leaderOrder=" + leaderOrderId + " followerOrder=" + GetId(order) + " result=" + ResultText(result));
                }
                catch (Exception ex)
                {
                    Audit("REBUILD_CANCEL_ERROR account=" + profile.AccountID + " leaderOrder=" + leaderOrderId + " error=" + ex.Message);
                }
            }

            // The map keys are removed whether or not the cancels succeeded. This clears the way
            // for the new placements to store fresh ids under the same keys.
            RemoveMappedOrderKeys(leaderOrderId, profile.AccountID);

            foreach (var leg in desiredLegs)
            {
                // A leg whose instrument cannot be resolved for this account is skipped and
                // audited, so the rebuilt set can end up smaller than desired.
                var symbol = ResolveSymbol(leg.Message.Instrument, account);
                if (symbol == null)
                {
                    Audit("REBUILD_SYMBOL_MISS account=" + profile.AccountID + " leaderOrder=" + leaderOrderId + " symbol=" + leg.Message.Instrument);
                    continue;
                }

                var newFollowerOrderId = PlaceSingleOrder(leg, profile, account, symbol, -1d);

                // The emergency stop loss for the symbol is cancelled only after a STOP leg has
                // actually been placed, so the position is never left without a stop in between.
                if (leg.Message.OrderType == TargetOrderType.STOP && !string.IsNullOrEmpty(newFollowerOrderId))
                {
                    CancelEmergencyStopLoss(account, symbol);
                }

                var parentOrderId = leg.Message.ParentLeaderOrderID;
                if (!string.IsNullOrEmpty(parentOrderId) && !string.IsNullOrEmpty(newFollowerOrderId))
                {
                    // Group keys begin with account and parent, then the pair's first order ids.
                    var accountKey = profile.AccountID + "|" + parentOrderId + "|";
                    // The first group whose key begins with account, pipe, parent, pipe is taken.
                    // If no such group exists, the new order ids are not tied to any OCO pair.
                    var group = FallbackOcoGroups.Values.FirstOrDefault(g => g.Key.StartsWith(accountKey, StringComparison.Ordinal));
                    if (group != null)
                    {
                        // An order type named Limit, ignoring case, becomes the group's target,
                        // and any type whose name contains Stop becomes its stop. Any other type
                        // leaves the group as it is.
                        var orderTypeStr = leg.Message.OrderType.ToString();
                        if (orderTypeStr.Equals("Limit", StringComparison.OrdinalIgnoreCase))
                        {
                            group.TargetOrderId = newFollowerOrderId;
                            group.TargetMapKey = leg.MapKey;
                            Audit("REBUILD_FALLBACK_UPDATE_TARGET account=" + profile.AccountID + " parent=" + parentOrderId + " newTarget=" + newFollowerOrderId);
                        }
                        else if (orderTypeStr.IndexOf("Stop", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            group.StopOrderId = newFollowerOrderId;
                            group.StopMapKey = leg.MapKey;
                            Audit("REBUILD_FALLBACK_UPDATE_STOP account=" + profile.AccountID + " parent=" + parentOrderId + " newStop=" + newFollowerOrderId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes from OrderIdMap every key that ResolveMappedOrderKeys returns for this leader
        /// order and account.
        /// </summary>
        private void RemoveMappedOrderKeys(string leaderOrderId, string accountId)
        {
            foreach (var key in ResolveMappedOrderKeys(leaderOrderId, accountId))
            {
                OrderIdMap.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Default lookup: waits up to 1500 ms and logs on failure.
        /// </summary>
        private bool ResolveAndStoreFollowerOrderId(string fullMapKey, string groupId)
        {
            return ResolveAndStoreFollowerOrderId(fullMapKey, groupId, 1500, true);
        }

        /// <summary>
        /// Blocks the calling thread, scanning the platform order list every 25 ms until an order
        /// is found or the deadline passes. It returns true after the id has been stored.
        /// </summary>
        private bool ResolveAndStoreFollowerOrderId(string fullMapKey, string groupId, int timeoutMs, bool logFailure)
        {
            // A blank group id returns false at once, before any search, even though a comment
            // match might still exist.
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return false;
            }

            // The timeout is raised to at least 50 ms, so even a zero or negative value gets at
            // least one scan.
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(50, timeoutMs));
            while (DateTime.UtcNow < deadline)
            {
                var commentPrefix = MapSource + "|" + fullMapKey;
                // An order whose comment starts with MapSource, pipe, map key is preferred.
                // Matching on group id is only the fallback.
                var order = Core.Instance.Orders.FirstOrDefault(o =>
                    (ReadProperty<string>(o, "Comment") ?? string.Empty).StartsWith(commentPrefix, StringComparison.Ordinal));
                if (order == null)
                {
                    order = Core.Instance.Orders.FirstOrDefault(o => string.Equals(o.GroupId, groupId, StringComparison.Ordinal));
                }

                if (order != null)
                {
                    StoreFollowerOrderId(fullMapKey, GetId(order), "groupId");
                    return true;
                }

                Thread.Sleep(25);
            }

            if (logFailure)
            {
                Log("Could not resolve follower order id for map key " + fullMapKey + ".", StrategyLoggingLevel.Error);
                Audit("MAP_RESOLVE_FAILED key=" + fullMapKey + " group=" + groupId);
            }

            return false;
        }

        /// <summary>
        /// Ignores blank keys or ids. Otherwise it overwrites any id already stored for the key and
        /// writes an audit line.
        /// </summary>
        private void StoreFollowerOrderId(string fullMapKey, string followerOrderId, string source)
        {
            if (string.IsNullOrWhiteSpace(fullMapKey) || string.IsNullOrWhiteSpace(followerOrderId))
            {
                return;
            }

            OrderIdMap[fullMapKey] = followerOrderId;
            Audit("MAP_STORE key=" + fullMapKey + " followerOrder=" + followerOrderId + " source=" + source);
        }

        /// <summary>
        /// Builds one follower leg per scaled quantity target. Each leg copies the leader message
        /// but has its own symbol, quantity and map key (account key, pipe, target symbol).
        /// </summary>
        private IReadOnlyList<ScaledTradeLeg> BuildScaledLegs(TradeMessage source, FollowerAccountProfile profile)
        {
            var targets = BuildScaledQuantityTargets(source.Instrument, source.Quantity, profile, optimizeMiniMicroContracts);
            var legs = new List<ScaledTradeLeg>(targets.Count);
            foreach (var target in targets)
            {
                // PositionSizeSync is multiplied by the profile multiplier but is the same on
                // every leg. It is not divided between the mini and micro legs.
                var scaled = new TradeMessage
                {
                    MessageID = source.MessageID,
                    Action = source.Action,
                    LeaderOrderID = source.LeaderOrderID,
                    Instrument = target.Symbol,
                    Side = source.Side,
                    Quantity = target.Quantity,
                    OrderType = source.OrderType,
                    LimitPrice = source.LimitPrice,
                    StopPrice = source.StopPrice,
                    ParentLeaderOrderID = source.ParentLeaderOrderID,
                    PositionSizeSync = source.PositionSizeSync * profile.Multiplier,
                    TimestampTicks = source.TimestampTicks
                };
                legs.Add(new ScaledTradeLeg(scaled, MapKey(source.LeaderOrderID, profile.AccountID) + "|" + target.Symbol, target.Symbol));
            }

            Audit(
                "SCALING_PLAN account=" + profile.AccountID +
                " leaderOrder=" + source.LeaderOrderID +
                " action=" + source.Action +
                " source=" + source.Instrument + "x" + source.Quantity.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) +
                " multiplier=" + profile.Multiplier.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) +
                " target=" + DescribeLegs(legs));
            return legs;
        }

        /// <summary>
        /// Renders legs as symbol x quantity joined by plus signs, such as ESZ4x1+MESZ4x5. The
        /// invariant format drops trailing zeros.
        /// </summary>
        private static string DescribeLegs(IEnumerable<ScaledTradeLeg> legs)
        {
            return string.Join("+", legs.Select(leg => leg.LegSymbol + "x" + leg.Message.Quantity.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Scales the absolute position and then puts the sign back on each target. Zero is treated
        /// as positive, and it produces no targets in any case.
        /// </summary>
        private static IReadOnlyList<PositionTarget> BuildScaledPositionTargets(string instrument, double signedPosition, FollowerAccountProfile profile, bool optimizeMiniMicro)
        {
            var sign = signedPosition < 0 ? -1 : 1;
            return BuildScaledQuantityTargets(instrument, Math.Abs(signedPosition), profile, optimizeMiniMicro)
                .Select(t => new PositionTarget(t.Symbol, t.Quantity * sign))
                .ToArray();
        }

        /// <summary>
        /// Builds signed targets for reconciliation. When mini/micro optimisation applies, every
        /// target in the instrument's family is merged into a single target.
        /// </summary>
        private static IReadOnlyList<PositionTarget> BuildReconciliationTargets(string instrument, double signedPosition, FollowerAccountProfile profile, bool optimizeMiniMicro)
        {
            var targets = BuildScaledPositionTargets(instrument, signedPosition, profile, optimizeMiniMicro).ToList();
            if (!optimizeMiniMicro)
            {
                return targets;
            }

            var root = ExtractRootSymbol(instrument);
            ContractFamily family;
            if (!TryGetContractFamily(root, out family, out _))
            {
                return targets;
            }

            // Repair the follower's whole root-family exposure in canonical
            // mini-equivalent MICRO units.
            var equivalentMicros = 0d;
            // Unlike BuildScaledPositionTargets, zero here is treated as negative. With a zero
            // position there are no targets, the micro total is 0, and a single zero-quantity
            // family target is returned.
            var sign = signedPosition > 0 ? 1 : -1;
            foreach (var target in targets)
            {
                // Both the mini and the micro of the family count: scaling may give one of each.
                var targetRoot = ExtractRootSymbol(target.Symbol);
                if (!SameContractFamily(target.Symbol, instrument))
                {
                    continue;
                }

                // The family was already resolved from root, so only the micro flag is read here,
                // for this target's own root.
                TryGetContractFamily(targetRoot, out _, out var isMicro);
                // For example, a leader at MNQ +25 with multiplier 1 in mixed mode scales to NQ x2
                // plus MNQ x5, which sums to 2*10+5 = 25 micros.
                var quantityInMicros = isMicro ? Math.Abs(target.Quantity) : Math.Abs(target.Quantity) * family.MicroPerMini;
                equivalentMicros += quantityInMicros;
            }

            // Rebuild the same root family from the aggregated equivalent total.
            var filtered = new List<PositionTarget>();
            foreach (var target in targets)
            {
                if (!SameContractFamily(target.Symbol, instrument))
                {
                    filtered.Add(target);
                }
            }

            // Continuing the example: in mixed mode the result is one MNQ +25 target. With
            // NoMixedContracts the scaling rounds to NQ x3, which is 30 micros, and 30 is
            // divisible by 10, so the result is NQ +3.
            if (profile.NoMixedContracts && Math.Round(equivalentMicros) % family.MicroPerMini == 0)
            {
                // Clean-mini mode only applies when the merged micro total is an exact
                // whole-mini boundary. Mixed contracts always preserve residual micros.
                var equivalentMinis = equivalentMicros / family.MicroPerMini;
                var miniSymbol = ReplaceRootSymbol(instrument, root, family.MiniSymbol);
                filtered.Add(new PositionTarget(miniSymbol, sign * equivalentMinis));
            }
            else
            {
                var microSymbol = ReplaceRootSymbol(instrument, root, family.MicroSymbol);
                filtered.Add(new PositionTarget(microSymbol, sign * equivalentMicros));
            }

            return filtered;
        }

        /// <summary>
        /// Turns a leader quantity into unsigned follower targets. A single floored target is used
        /// outside the family table or when optimisation is off. Otherwise quantities are worked
        /// out in micro units and split into minis and micros.
        /// </summary>
        private static IReadOnlyList<PositionTarget> BuildScaledQuantityTargets(string instrument, double quantity, FollowerAccountProfile profile, bool optimizeMiniMicro)
        {
            var baseSymbol = instrument ?? string.Empty;
            var root = ExtractRootSymbol(baseSymbol);
            // A zero or negative leader quantity yields no targets.
            if (quantity <= 0)
            {
                return Array.Empty<PositionTarget>();
            }

            ContractFamily contractFamily;
            bool sourceIsMicro;
            if (!optimizeMiniMicro || !TryGetContractFamily(root, out contractFamily, out sourceIsMicro))
            {
                var qty = FloorContracts(quantity * profile.Multiplier);
                // The multiplied quantity is floored, so 3 x 0.5 gives 1. A result of 0 is
                // filtered out, leaving an empty list.
                return new[] { new PositionTarget(baseSymbol, qty) }.Where(t => t.Quantity > 0).ToArray();
            }

            // Compute in micro-equivalent units (mini leader contracts must be
            // interpreted as N * microPerMini), then choose clean-mini/mixed mode once.
            var scaledMicros = FloorContracts(quantity * profile.Multiplier * (sourceIsMicro ? 1d : contractFamily.MicroPerMini));
            // A mini leader counts as ten micros. For example, ES 3 at multiplier 0.5 gives
            // floor(15) = 15 micros, which is 1 whole mini with 5 micros left over.
            if (scaledMicros <= 0)
            {
                return Array.Empty<PositionTarget>();
            }

            var cleanMiniCount = Math.Floor(scaledMicros / contractFamily.MicroPerMini);
            var residualMicros = scaledMicros - (cleanMiniCount * contractFamily.MicroPerMini);
            var targets = new List<PositionTarget>(2);
            // With NoMixedContracts and at least one mini, a remainder of half a mini or more adds
            // one mini, so 15 micros become ES x2 and 14 become ES x1. Below one mini, the micros
            // stay as they are, so 7 micros give MES x7.
            if (profile.NoMixedContracts)
            {
                if (cleanMiniCount > 0)
                {
                    if (residualMicros >= (contractFamily.MicroPerMini / 2d))
                    {
                        // Round a residual of half a mini or more up to one more mini.
                        cleanMiniCount += 1;
                    }

                    targets.Add(new PositionTarget(ReplaceRootSymbol(baseSymbol, root, contractFamily.MiniSymbol), cleanMiniCount));
                }
                else if (residualMicros > 0)
                {
                    targets.Add(new PositionTarget(ReplaceRootSymbol(baseSymbol, root, contractFamily.MicroSymbol), residualMicros));
                }
            }
            else
            {
                // Mixed mode keeps both parts, so 15 micros become ES x1 plus MES x5.
                if (cleanMiniCount > 0)
                {
                    targets.Add(new PositionTarget(ReplaceRootSymbol(baseSymbol, root, contractFamily.MiniSymbol), cleanMiniCount));
                }

                if (residualMicros > 0)
                {
                    targets.Add(new PositionTarget(ReplaceRootSymbol(baseSymbol, root, contractFamily.MicroSymbol), residualMicros));
                }
            }

            return targets;
        }

        /// <summary>
        /// Used by every scaling path. Real fractions still floor, so 1.5 gives 1.
        /// </summary>
        private static double FloorContracts(double quantity)
        {
            // Absorb binary floating-point error before flooring, so a value
            // such as 2.9999999999999996 still counts as 3 contracts.
            return Math.Floor(quantity + 1e-9);
        }

        /// <summary>
        /// Yields alternate spellings to try when looking up a symbol: the trimmed input first,
        /// then forms for broker roots, then the bare root. A blank input yields nothing.
        /// </summary>
        private static IEnumerable<string> BuildSymbolCandidates(string symbolNameOrId)
        {
            var raw = (symbolNameOrId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                yield break;
            }

            yield return raw;

            // Spaces and hyphens are removed and the text is uppercased. For example, ES 12-24
            // becomes ES1224, which is yielded only if it differs beyond case.
            var normalized = raw.Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
            if (!normalized.Equals(raw, StringComparison.OrdinalIgnoreCase))
            {
                yield return normalized;
            }

            var contract = TryParseNt8Contract(raw);
            if (contract != null)
            {
                foreach (var root in BuildBrokerRootAliases(contract.Root))
                {
                    // For ES 12-24 the contract is ES, month Z, years 24 and 4. This yields ESZ24,
                    // /ESZ24:XCME, ESZ24@CME and /ESZ24, then the same four forms with ESZ4, and
                    // then all eight again with the EP root.
                    foreach (var symbolCode in new[] { root + contract.MonthCode + contract.Year2, root + contract.MonthCode + contract.Year1 }.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        yield return symbolCode;
                        yield return "/" + symbolCode + ":XCME";
                        yield return symbolCode + "@CME";
                        yield return "/" + symbolCode;
                    }
                }
            }
            else
            {
                // Names that do not parse as a contract add only their extracted root, and only
                // when it differs from the input.
                var extractedRoot = ExtractRootSymbol(raw);
                if (!string.IsNullOrWhiteSpace(extractedRoot) && !extractedRoot.Equals(raw, StringComparison.OrdinalIgnoreCase))
                {
                    yield return extractedRoot;
                }
            }
        }

        /// <summary>
        /// Yields the uppercased root and then any alias. NQ adds ENQ and ES adds EP; other roots
        /// yield only themselves.
        /// </summary>
        private static IEnumerable<string> BuildBrokerRootAliases(string root)
        {
            var normalized = (root ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                yield break;
            }

            yield return normalized;
            switch (normalized)
            {
                case "NQ":
                    yield return "ENQ";
                    break;
                case "ES":
                    yield return "EP";
                    break;
            }
        }

        private static bool SymbolLooksLikeRoot(string symbolNameOrId, string root)
        {
            if (string.IsNullOrWhiteSpace(symbolNameOrId) || string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            var value = symbolNameOrId.Trim().ToUpperInvariant();
            var normalizedRoot = root.Trim().TrimStart('/').ToUpperInvariant();
            // The final StartsWith accepts any value that begins with the root, so for root ES
            // both ESZ4 and ES@CME pass, as does any longer symbol starting with ES.
            return value.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith(normalizedRoot + "@", StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith("/" + normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips a leading slash, anything after the first space, and any @ or : suffix, then
        /// removes a trailing month letter with one or two digits. For example, /MESZ4:XCME becomes
        /// MES and ES 12-24 becomes ES.
        /// </summary>
        private static string ExtractRootSymbol(string instrument)
        {
            var value = (instrument ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (value.StartsWith("/", StringComparison.Ordinal))
            {
                value = value.Substring(1);
            }

            var spaceIndex = value.IndexOf(' ');
            if (spaceIndex > 0)
            {
                value = value.Substring(0, spaceIndex);
            }

            var suffixIndex = value.IndexOfAny(new[] { '@', ':' });
            if (suffixIndex > 0)
            {
                value = value.Substring(0, suffixIndex);
            }

            // The pattern needs a digit at the end, so roots such as M2K or MES survive untouched.
            // M2KZ4, however, loses its Z4.
            value = System.Text.RegularExpressions.Regex.Replace(
                value,
                "[FGHJKMNQUVXZ][0-9]{1,2}$",
                string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Same name ignoring case, or the same extracted root. Unlike SameContractFamily, ES and
        /// MES do not match here.
        /// </summary>
        private static bool SymbolNamesMatch(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var leftRoot = ExtractRootSymbol(left);
            var rightRoot = ExtractRootSymbol(right);
            return !string.IsNullOrWhiteSpace(leftRoot) &&
                   !string.IsNullOrWhiteSpace(rightRoot) &&
                   leftRoot.Equals(rightRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Swaps the leading root while keeping the rest of the name. ESZ4 becomes MESZ4 and /ESZ4
        /// becomes /MESZ4.
        /// </summary>
        private static string ReplaceRootSymbol(string instrument, string sourceRoot, string targetRoot)
        {
            var value = instrument ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourceRoot) || string.IsNullOrWhiteSpace(targetRoot))
            {
                return value;
            }

            if (value.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
            {
                return targetRoot + value.Substring(sourceRoot.Length);
            }

            var slashRoot = "/" + sourceRoot;
            if (value.StartsWith(slashRoot, StringComparison.OrdinalIgnoreCase))
            {
                return "/" + targetRoot + value.Substring(slashRoot.Length);
            }

            // If the name starts with neither the root nor slash-root, only the bare target root
            // is returned and any month or year text is lost.
            return targetRoot;
        }

        /// <summary>
        /// Parses names such as ES 12-24 or /NQ 3-2025 into root, month code and year digits. It
        /// returns null when the text does not match or the month is outside 1 to 12.
        /// </summary>
        private static ContractParts TryParseNt8Contract(string instrument)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                instrument ?? string.Empty,
                @"^\s*/?(?<root>[A-Za-z0-9]+)\s+(?<month>\d{1,2})-(?<year>\d{2,4})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }

            var month = int.Parse(match.Groups["month"].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (month < 1 || month > 12)
            {
                return null;
            }

            var year = match.Groups["year"].Value;
            // Only the last two year digits are kept, so 2025 becomes 25. The one-digit form is
            // the last of those digits.
            var year2 = year.Length == 2 ? year : year.Substring(year.Length - 2);
            return new ContractParts(
                match.Groups["root"].Value.ToUpperInvariant(),
                MonthCode(month),
                year2,
                year2.Substring(year2.Length - 1));
        }

        /// <summary>
        /// Maps months 1 to 12 onto the standard futures month letters, so January is F and
        /// December is Z. Any other month would index outside the string, which is why callers
        /// check the range first.
        /// </summary>
        private static string MonthCode(int month)
        {
            const string codes = "FGHJKMNQUVXZ";
            return codes[month - 1].ToString();
        }

        /// <summary>
        /// Knows four families, each under both its mini root and its micro root, with ten micros
        /// per mini. The micro flag tells which of the two roots was given, and an unknown root
        /// returns false with a null family.
        /// </summary>
        private static bool TryGetContractFamily(string symbol, out ContractFamily family, out bool isMicro)
        {
            switch ((symbol ?? string.Empty).ToUpperInvariant())
            {
                case "ES":
                    family = new ContractFamily("ES", "MES", 10);
                    isMicro = false;
                    return true;
                case "MES":
                    family = new ContractFamily("ES", "MES", 10);
                    isMicro = true;
                    return true;
                case "NQ":
                    family = new ContractFamily("NQ", "MNQ", 10);
                    isMicro = false;
                    return true;
                case "MNQ":
                    family = new ContractFamily("NQ", "MNQ", 10);
                    isMicro = true;
                    return true;
                case "YM":
                    family = new ContractFamily("YM", "MYM", 10);
                    isMicro = false;
                    return true;
                case "MYM":
                    family = new ContractFamily("YM", "MYM", 10);
                    isMicro = true;
                    return true;
                case "RTY":
                    family = new ContractFamily("RTY", "M2K", 10);
                    isMicro = false;
                    return true;
                case "M2K":
                    family = new ContractFamily("RTY", "M2K", 10);
                    isMicro = true;
                    return true;
                default:
                    family = null;
                    isMicro = false;
                    return false;
            }
        }

        /// <summary>
        /// Zero or negative quantities become 0. Other quantities are rounded to 8 decimal places,
        /// away from zero.
        /// </summary>
        private static double NormalizeQuantity(double quantity, Symbol symbol)
        {
            if (quantity <= 0)
            {
                return 0;
            }

            return Math.Round(quantity, 8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Accepts only strictly positive, finite prices, so zero, negative, NaN and infinite
        /// quotes are all rejected.
        /// </summary>
        private static bool IsUsableMarketPrice(double price)
        {
            return price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
        }

        /// <summary>
        /// Only BUY, in any case, maps to Buy. Every other value, null included, is treated as
        /// Sell.
        /// </summary>
        private static Side ParseSide(string side)
        {
            return string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase) ? Side.Buy : Side.Sell;
        }
    }
}
