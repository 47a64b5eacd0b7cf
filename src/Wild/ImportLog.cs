/*
 * Adds text messages to a UI list by cloning a template object under a parent transform, and
 * destroys every clone on clear; the template itself is hidden at Start.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Wild
{
    public class ImportLog : MonoBehaviour
    {
        private List<GameObject> importMessageObjects = new List<GameObject>();

        [SerializeField]
        private GameObject importMessageTemplate;

        [SerializeField]
        public Transform importMessageParent;


        private void Start()
        {
            importMessageTemplate.SetActive(false);
        }

        public int AddMessage(string message)
        {
            var importMessage = Instantiate(importMessageTemplate, importMessageParent, false);
            importMessage.SetActive(true);
            var msg = importMessage.GetComponent<TextMeshProUGUI>();
            msg.text = ("* " + message);

            importMessageObjects.Add(importMessage);

            // Returns the message's position in the list, so the first message after a
            // ClearMessages gets 0 because clearing restarts the count.
            return importMessageObjects.Count - 1;
        }


        public void ClearMessages()
        {
            foreach (var message in importMessageObjects)
            {
                Destroy(message);
            }
            importMessageObjects.Clear();
        }
    }  // end class
}  // end namespace
