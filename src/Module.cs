/*
 * Declares bit-flag feature groups that combine into one byte mask.
 */
using System;
using BepInEx.Configuration;

namespace NoLimits {
    [Flags]
    internal enum Module : byte {
        /// <summary>
        /// Each value is a distinct bit, so all seven together equal 127.
        /// </summary>
        Items=1,Loot=2,Chests=4,Rewards=8,Levels=16,Director=32,Bosses=64
    }
}
