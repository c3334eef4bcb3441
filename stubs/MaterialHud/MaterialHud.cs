// Stand-in of MaterialHud (the Risk UI mod): its difficulty timer's controller, which the plug-in
// reaches by name, and the recolorer whose target is the timer's centiseconds text.
using TMPro;
using UnityEngine;

namespace MaterialHud {
    public class RedToColorRemapperIndividual : MonoBehaviour {
        public TMP_Text target;
    }

    public class DifficultyTextController : MonoBehaviour {
        public RedToColorRemapperIndividual timerCentiTextRecolorer;

        void Awake() {
            var centiseconds = new GameObject("TimerCentiText").AddComponent<TextMeshProUGUI>();
            timerCentiTextRecolorer = centiseconds.gameObject.AddComponent<RedToColorRemapperIndividual>();
            timerCentiTextRecolorer.target = centiseconds;
        }

        // The mod lets go of the timer here; the stand-in holds nothing to release.
        void OnDestroy() { }
    }
}
