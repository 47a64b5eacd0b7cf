/*
 * Forwards each person data update, by key, to Wildspace.port.UpdatePersonData.
 */
using Port;
using UnityEngine;

namespace Wild {
public class PlayerOutputPort : IPlayerOutput {
	public void UpdateData(string key, ISerializer data) {
		Wildspace.port.UpdatePersonData(key, data);
	}
}
}
