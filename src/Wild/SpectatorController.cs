/*
 * At start, places the camera grabbable at the player's first hand and turns it to face along the
 * head's forward direction. Update does nothing.
 */
using UnityEngine;

namespace Wild {

public class SpectatorController : ControllerComponent {
    public Grabbable cameraGrabber;
    public Transform cameraHolder;

    void Start() {
        cameraGrabber.transform.position = player.hands.hand1.transform.position;
        cameraGrabber.transform.forward = player.head.transform.forward;
    }

    void Update() {

    }

}


}
