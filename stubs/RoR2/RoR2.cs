// Stand-in of Risk of Rain 2 (RoR2, RoR2.UI): only the parts of the game that the plug-in patches or hooks.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2 {
    public static class RoR2Application {
        // Invoked by the host once the game has loaded.
        public static Action onLoad;
    }
}

namespace RoR2.UI {
    public class TooltipProvider : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        public bool tooltipOpen { get; private set; }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) { SetTooltip(); }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData) { tooltipOpen = false; }

        public void OnSelect(BaseEventData eventData) { SetTooltip(); }

        // Opens the tooltip; the game also calls it to refresh one.
        public void SetTooltip() { tooltipOpen = true; }
    }

    public class ObjectivePanelController : MonoBehaviour {
        public class ObjectiveTracker {
            public TextMeshProUGUI label;
        }

        public List<ObjectiveTracker> objectiveTrackers = new List<ObjectiveTracker>();

        // Sent each frame; the game refreshes the objectives' texts here.
        void Update() { }
    }
}
