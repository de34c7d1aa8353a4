/*
 * Declares an empty class that holds no patches.
 */
using HarmonyLib;
using UnityEngine;

namespace CalvoTo {
    class ParticleMist_Patch {
    }
}
