/*
 * Internal contract with an Enter method and an Exit method and no other members.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Journal;
using UnityEngine;

namespace PRIRONOR.Foundation.Focus
{
    internal interface IFocusInputGate
    {
        void Enter();
        void Exit();
    }
}
