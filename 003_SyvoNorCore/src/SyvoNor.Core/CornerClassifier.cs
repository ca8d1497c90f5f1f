/*
 * Classifies the corners of a lap and sets their segment boundaries. The caller first sorts
 * corners with ApexOrder, then passes them to Finalize. Finalize runs Attribute, which links each
 * brake cue to the nearest apex ahead of it. From that link it sets each corner's type and a
 * segment start 20 m before the cue or the entry. It then runs ClampSegmentStarts to keep every
 * start between consecutive apexes, and finally AssignComplexes to group chained corners. Every
 * pass after the sort relies on the array staying in apex order, because "previous" and "next"
 * mean neighbouring indices, wrapping around the lap.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core {
    internal static class CornerClassifier {
        // v1.md §4.4: тормозная метка принимается за одну вершину только
        // в этом радиусе вперёд по трассе — больше это другой поворот.
        internal const double BrakePointToApexMaxM = 400.0;
        // v1.md §4.6: граница сегмента = вершина − 20 м.
        internal const double SegmentLeadM = 20.0;
        // v1.md §4.7: зазор между вершинами до этого — одна комплекс-группа.
        internal const double ComplexGapM = 60.0;

        // Индексы описательных cue в брейк-массиве.
        internal static List<int> CueIndices(BrakePoint[] points) {
            var result = new List<int>();
            // A null array gives an empty list, so Attribute links no cue to any corner.
            if (points == null) {
                return result;
            }
            // если есть значащие точки, берутся только они; иначе — все
            bool anySignificant = false;
            foreach (BrakePoint bp in points) {
                if (bp != null && bp.Significant) {
                    anySignificant = true;
                    break;
                }
            }
            // The indices returned point into the original array, so skipped nulls don't shift
            // them. For example, [sig, null, non-sig, sig] gives [0, 3]; if no point were
            // significant it would give [0, 2, 3].
            for (int i = 0; i < points.Length; i++) {
                if (points[i] == null) {
                    continue;
                }
                if (anySignificant && !points[i].Significant) {
                    continue;
                }
                result.Add(i);
            }
            return result;
        }

        // Вершины в петлевом порядке по апексу (tie-break Id).
        internal static Corner[] ApexOrder(IEnumerable<Corner> corners) {
            var list = new List<Corner>(corners);
            // Equal apexes are ordered by Id, so the result doesn't depend on input order.
            list.Sort((a, b) => {
                int c = a.ApexS.CompareTo(b.ApexS);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });
            return list.ToArray();
        }

        // v1.md §3.2.2: типизация и классификация (brake↔lift).
        // apexOrder — ApexOrder(...); brakePoints — reference.BrakePoints.
        internal static Corner[] Finalize(Corner[] apexOrder, BrakePoint[] brakePoints, double lapLength) {
            int n = apexOrder.Length;
            var result = new Corner[n];
            // Each entry is an index into brakePoints, or -1 when no cue belongs to that corner.
            int[] attributed = Attribute(apexOrder, brakePoints, lapLength);
            for (int i = 0; i < n; i++) {
                Corner c = apexOrder[i];
                int bpIndex = attributed[i];
                CornerType type = c.Type;
                // Kink is never changed. Any other type becomes Brake when a cue is attributed.
                // Unknown becomes Lift only when there is no cue, and other types without a cue
                // keep their value.
                if (type != CornerType.Kink) {
                    if (bpIndex >= 0) {
                        type = CornerType.Brake; // §4.5: Kink — монополия построителя геометрии
                    } else if (type == CornerType.Unknown) {
                        type = CornerType.Lift; // v1.md §10.7
                    }
                }
                // The lead can go below zero and is wrapped. For example, a cue at S=5 on a 3000 m
                // lap gives -15, which wraps to 2985.
                double lead = bpIndex >= 0
                    ? brakePoints[bpIndex].S - SegmentLeadM
                    : c.EntryS - SegmentLeadM;
                // ComplexId is reset to -1 here so AssignComplexes starts from no grouping.
                result[i] = c.With(
                    type: type,
                    brakePointIndex: bpIndex,
                    segmentStartS: CornerGeometry.Wrap(lead, lapLength),
                    complexId: -1);
            }
            ClampSegmentStarts(result, lapLength);
            AssignComplexes(result, lapLength);
            return result;
        }

        /// <summary>
        /// Forward distance is always measured ahead along the lap, so a cue just past an apex
        /// counts as almost a full lap from it and goes to the next apex. When several cues land on
        /// the same corner, the one with the largest speed drop wins; with equal drops, the earlier
        /// cue stays.
        /// </summary>
        private static int[] Attribute(Corner[] apexOrder, BrakePoint[] brakePoints, double lapLength) {
            int n = apexOrder.Length;
            var result = new int[n];
            var bestDrop = new double[n];
            for (int i = 0; i < n; i++) {
                result[i] = -1;
                // Starting at negative infinity lets the first cue win even if its drop is
                // negative or NaN.
                bestDrop[i] = double.NegativeInfinity;
            }
            if (n == 0) {
                return result;
            }
            var cues = CueIndices(brakePoints);
            foreach (int bi in cues) {
                BrakePoint bp = brakePoints[bi];
                int nearest = -1;
                double best = double.PositiveInfinity;
                for (int i = 0; i < n; i++) {
                    double d = CornerGeometry.Forward(bp.S, apexOrder[i].ApexS, lapLength);
                    if (d < best) {
                        best = d;
                        nearest = i;
                    }
                }
                // nearest stays -1 only if every distance is NaN, for example when the cue's S is
                // NaN. Cues more than 400 m before every apex are ignored.
                if (nearest < 0 || best > BrakePointToApexMaxM) {
                    continue;
                }
                double drop = double.IsNaN(bp.SpeedDropMs) ? 0.0 : bp.SpeedDropMs;
                if (drop > bestDrop[nearest]) {
                    bestDrop[nearest] = drop;
                    result[nearest] = bi;
                }
            }
            return result;
        }

        // v1.md §4.6: граница вершины лежит строго между апексом предыдущей
        // и своим апексом, иначе — середина между ними (обход по петле).
        internal static void ClampSegmentStarts(Corner[] apexOrder, double lapLength) {
            // With fewer than two corners there is no previous apex to clamp against.
            int n = apexOrder.Length;
            if (n < 2) {
                return;
            }
            var starts = new double[n];
            for (int j = 0; j < n; j++) {
                Corner cur = apexOrder[j];
                // The first corner's previous corner is the last one, across the lap start.
                Corner prev = apexOrder[(j - 1 + n) % n];
                double gap = CornerGeometry.Forward(prev.ApexS, cur.ApexS, lapLength);
                double fromPrev = CornerGeometry.Forward(prev.ApexS, cur.SegmentStartS, lapLength);
                // A start is kept only if it lies strictly inside the gap from the previous apex
                // to its own apex. Otherwise it moves to the midpoint of that gap. Example:
                // previous apex 100, own apex 300, start 80 gives fromPrev = L-20 > gap 200, so
                // the start becomes 200.
                starts[j] = fromPrev > 0.0 && fromPrev < gap
                    ? cur.SegmentStartS
                    : CornerGeometry.Wrap(prev.ApexS + 0.5 * gap, lapLength);
            }
            for (int i = 0; i < n; i++) {
                apexOrder[i] = apexOrder[i].With(segmentStartS: starts[i]);
            }
        }

        // v1.md §4.7: комплекс-группа — следующие за вершиной с брейк-пунктом
        // вершины со сменой направления, зазором выход→вход < 60 м и без
        // своего брейк-пункта; Id группы — Id первой вершины.
        private static void AssignComplexes(Corner[] apexOrder, double lapLength) {
            // Each corner with a cue starts a chain that walks forward while the next corner turns
            // the other way, begins less than 60 m after the current exit and has no cue of its
            // own. The step limit of n-1 keeps the walk from going round the whole lap. Example: A
            // (cue, left), B (right, 30 m gap), C (right) puts A and B under A's Id and stops at
            // C, which turns the same way as B. A cue corner with no follower keeps -1.
            int n = apexOrder.Length;
            for (int i = 0; i < n; i++) {
                if (apexOrder[i].BrakePointIndex < 0) {
                    continue;
                }
                int complexId = apexOrder[i].Id;
                int cur = i;
                for (int step = 1; step < n; step++) {
                    int next = (cur + 1) % n;
                    Corner a = apexOrder[cur];
                    Corner b = apexOrder[next];
                    // If an exit overlaps the next entry, Forward gives almost a full lap, so the
                    // chain stops.
                    double gap = CornerGeometry.Forward(a.ExitS, b.EntryS, lapLength);
                    if (a.Direction == b.Direction || gap >= ComplexGapM || b.BrakePointIndex >= 0) {
                        break;
                    }
                    apexOrder[cur] = a.With(complexId: complexId);
                    apexOrder[next] = b.With(complexId: complexId);
                    cur = next;
                }
            }
        }
    }
}
