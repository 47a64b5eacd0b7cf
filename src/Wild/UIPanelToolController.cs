/*
 * Panel controller with a persisted show flag: the constructor restores it from player tool data
 * under the given key (default true), each change writes panelData.show and saves the value back,
 * and Bind and Unbind register and unregister this controller with the WildspaceController under
 * the bound id.
 */
namespace Wild
{
	internal class UIPanelToolController : UIPanelControllerBase, IUIPanelToolView, IView, IUIPanelToolController, IController
	{
		private readonly UIPanelToolSerializer panelData;
		private readonly string _showRestoreKey;
		private readonly PlayerController player;
		private readonly BoolVC _show = new BoolVC();

		protected override UIPanelSerializer baseData => panelData;

		IBoolController IUIPanelToolController.show => _show;

		public IBoolView show => _show;

		public UIPanelToolController(PlayerController pc, string showRestoreKey)
		{
			panelData = new UIPanelToolSerializer { vcid = "UIPT" };
			player = pc;
			// The handler is attached before the restored value is assigned, so a change raised by
			// that assignment reaches panelData.
			_show.OnChanged += ShowOnChanged;
			_showRestoreKey = showRestoreKey;
			_show.Value = player.RestoreToolData<bool>(_showRestoreKey, true);
		}

		public override void Bind(string id)
		{
			base.Bind(id);
			Jalvofen.Singleton<WildspaceController>.Instance.RegisterInterface(id, this);
		}

		public override void Unbind()
		{
			Jalvofen.Singleton<WildspaceController>.Instance.UnregisterInterface(id);
			base.Unbind();
		}

		void ShowOnChanged(bool dataValue)
		{
			panelData.show = dataValue;
			player.SaveToolData<bool>(_showRestoreKey, dataValue);
		}
	}
}
