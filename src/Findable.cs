/*
 * Clears its GameObject's hide flags as soon as the component wakes.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD
{
    internal class Findable : MonoBehaviour
    {
        private void Awake() => gameObject.hideFlags = HideFlags.None;
    }
}
