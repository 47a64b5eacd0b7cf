/*
 * Declares SequencedPlayerInput as a class with no members.
 */
using Port;
using UnityEngine;

namespace Wild {
public class SequencedPlayerInput {
}
}
