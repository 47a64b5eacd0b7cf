using Port;
using UnityEngine;

namespace Wild {
public class PlayerOutputPort : IPlayerOutput {
	public void UpdateData(string key, ISerializer data) {
		Telrebex.port.UpdatePersonData(key, data);
	}
}
}
