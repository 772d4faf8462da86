/*
 * Hides a set of rundown-page buttons while the focus state is Map. Initialize starts a coroutine
 * through CoroutineManager that polls every half second until a CM_PageRundown_New exists. The
 * coroutine then loops once per second for as long as it runs, turning off the gif and moving the
 * listed buttons to (9000, 9000) whenever the Map state holds.
 */
using System.Collections;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using CellMenu;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AldeTor
{
    internal sealed class MELDARIAButtonYeeter : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Plugin after AddComponent; the null-conditional calls skip logging if it is
        /// unset.
        /// </summary>
        internal ManualLogSource Log;

        public void Initialize()
        {
            Log?.LogInfo("MELDARIA ButtonYeeter is loaded");
            // WrapToIl2Cpp converts the managed IEnumerator into a form the IL2CPP coroutine
            // runner accepts.
            CoroutineManager.StartCoroutine(Yeeter().WrapToIl2Cpp());
        }

        private IEnumerator Yeeter()
        {
            Log?.LogInfo("MELDARIA ButtonYeeter coroutine running");

            while (Object.FindObjectOfType<CM_PageRundown_New>() == null)
                yield return new WaitForSeconds(0.5f);

            // The page found here is the one used on every later iteration; it is not looked up
            // again.
            CM_PageRundown_New page = Object.FindObjectOfType<CM_PageRundown_New>();

            while (true)
            {
                if (FocusStateManager.CurrentState == eFocusState.Map)
                {
                    page.GifSprite(false);
                    page.m_isGifEnabled = false;
                    // (9000, 9000) puts the button far outside the visible area, hiding it without
                    // deactivating its object.
                    page.m_gifButton.transform.position = new Vector3(9000f, 9000f, 0f);
                    page.m_tutorialButton.transform.position = new Vector3(9000f, 9000f, 0f);
                    page.m_creditsButton.transform.position = new Vector3(9000f, 9000f, 0f);
                    page.m_matchmakeAllButton.transform.position = new Vector3(9000f, 9000f, 0f);
                    page.m_discordButton.transform.position = new Vector3(9000f, 9000f, 0f);
                    page.m_tutorialButton.transform.position = new Vector3(9000f, 9000f, 0f);
                    page.m_aboutTheRundownButton.transform.position = new Vector3(9000f, 9000f, 0f);
                }
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
