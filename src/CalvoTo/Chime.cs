/*
 * Keeps chime sounds in step. Each Chime adds its audio source to a shared set on Awake, starts
 * its sound and copies the sample position of a master source, which is the first one seen. On
 * destroy it leaves the set, and any remaining source, or none, becomes master.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTo {

    public class Chime : MonoBehaviour {
        private static HashSet<AudioSource> s_sources = new HashSet<AudioSource>();
        private static AudioSource s_master = null;
        private AudioSource m_source = null;

        public static void AddChime(GameObject prefab) {
            // A prefab that already has a Chime is left as is, so it never gets two.
            if (prefab.GetComponentInChildren<Chime>() == null) {
                GameObject chime_obj = prefab;

                var attach_point = prefab.transform.Find("attach");
                if (attach_point != null)
                    chime_obj = attach_point.gameObject;

                chime_obj.AddComponent<Chime>();
            }
        }

        void Awake() {
            m_source = GetComponentInChildren<AudioSource>();
            s_sources.Add(m_source);
            GetComponentInChildren<ZSFX>().Play();

            if (s_master == null)
                s_master = m_source;
            else
                m_source.timeSamples = s_master.timeSamples;
        }

        void OnDestroy() {
            s_sources.Remove(m_source);

            s_master = null;
            foreach (AudioSource src in s_sources) {
                s_master = src;
                break;
            }
        }
    }

}
