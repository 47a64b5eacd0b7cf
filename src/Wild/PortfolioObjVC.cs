/*
 * Base for portfolio objects: setting portalLayer re-layers the whole hierarchy only when the
 * value changes, and Init applies the layer before base initialisation.
 */
using Port;
using UnityEngine;

namespace Wild
{
	public abstract class PortfolioObjVC : VCComponent
	{
		private int _portalLayer;
		public int portalLayer
		{
			get => _portalLayer;
			set
			{
				if (_portalLayer == value) return;

				_portalLayer = value;
				SetLayerRecursive(_portalLayer);
			}
		}

		protected override int inheritedLayer
		{
			get => portalLayer;
		}

		public virtual void Init(PersonVC person, int portfolioLayer)
		{
			portalLayer = portfolioLayer;

			base.Init(person);
		}
	}
}
