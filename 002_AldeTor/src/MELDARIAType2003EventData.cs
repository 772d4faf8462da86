/*
 * Holds the settings for one custom event: the events to run, a target item index, and an optional
 * layer, dimension, local zone and count scope. Each Has flag records whether its matching value
 * was supplied.
 */
using System.Collections.Generic;
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace AldeTor
{
    internal sealed class MELDARIAType2003EventData
    {
        internal List<WardenObjectiveEventData> Events { get; set; } = new List<WardenObjectiveEventData>();
        internal int TargetItemIndex { get; set; }
        internal bool HasLayer { get; set; }
        internal bool HasDimensionIndex { get; set; }
        internal bool HasLocalIndex { get; set; }
        internal bool HasCount { get; set; }
        internal bool RequireAnyCarrier { get; set; } = true;
        internal LG_LayerType Layer { get; set; }
        internal eDimensionIndex DimensionIndex { get; set; }
        internal eLocalZoneIndex LocalIndex { get; set; }
        internal int Count { get; set; }

        /// <summary>
        /// True when any scope field was supplied; when false, Layer, DimensionIndex, LocalIndex
        /// and Count keep their defaults.
        /// </summary>
        internal bool HasExplicitScope
        {
            get { return HasLayer || HasDimensionIndex || HasLocalIndex || HasCount; }
        }
    }
}
