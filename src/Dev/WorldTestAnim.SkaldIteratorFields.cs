// Stays out of the build (src/Elvatec.csproj): the fields of the Skald iterator, which WorldTestAnim.Skald.cs Skald() holds one to one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

internal static partial class WorldTestAnim
{
    private sealed partial class er : IEnumerator<object>, IEnumerator, IDisposable
    {
        private int btd;

        private object bte;

        /// <summary>
        /// player is the only public field. The enclosing WorldTestAnim cannot reach the private
        /// fields of a nested class, so player is the one field that code outside er can assign
        /// after construction.
        /// </summary>
        public Player player;

        private ci btf;

        private cj btg;

        private ck bth;

        private double bti;

        private Vector3 btj;

        private Quaternion btk;

        private Vector3 btl;

        private SEMan btm;

        private List<string> btn;

        private List<string> bto;

        private AnimatorCullingMode btp;

        private string btq;

        private Transform btr;

        private Quaternion bts;

        private string btt;

        private ItemDrop.ItemData btu;

        private string btv;

        private string btw;

        private string btx;

        private bool bty;

        private bool btz;

        private Shots bua;

        private float bub;

        private float buc;

        private bool bud;

        private float bue;

        private bool buf;

        /// <summary>
        /// DebuggerHidden keeps the debugger from stepping into this constructor.
        /// </summary>
        [DebuggerHidden]
        public er(int initialState)
        {
            // The constructor sets only btd, so every other field starts at its type's default
            // (null, zero, false, or an all-zero vector or quaternion).
            btd = initialState;
        }
    }
}
