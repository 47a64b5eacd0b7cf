/*
 * Team badge views and switches. The logo view shows a team's first letter until the "logo" image
 * from the team's folder loads, then replaces the letter with the sprite. The open switch selects
 * a team by id and keeps the id pending until port.teams contains that team. The team switch and
 * its switchable build the same facet key through Portfolio.GetTeamSwitchKey. Activating the
 * switchable asks port for a team change only when isMine is true.
 */
using UnityEngine;

namespace Wild
{
	[RequireComponent(typeof(ContentImageLoader))]
	public class PortfolioTeamLogoVC : VCComponent
	{
		public SpriteRenderer logoSprite;
		public TMPro.TextMeshPro nameTxt;
		public MeshRenderer colorBG;
		
		/// <summary>
		/// Requested logo textures are bounded to 256 by 256.
		/// </summary>
		private static readonly Vector2Int thumbnailsize = new Vector2Int(256, 256);
		
		private Port.TeamFolder currentTeam;
		private ContentImageLoader imageLoader;

		public override void Init(PersonVC person)
		{
			base.Init(person);
			imageLoader = gameObject.GetComponent<ContentImageLoader>();
			imageLoader.Init(person);
			// Clear runs after the loader is initialised because it cancels loads on that loader.
			Clear();
		}

		public void Clear()
		{
			nameTxt.text = "";
			logoSprite.sprite = null;
			imageLoader.CancelAllLoads();
		}
		
		public void LoadTeamLogo(Port.Team team)
		{
			// A null team resets the badge to blank.
			if (team == null)
			{
				Clear();
				return;
			}

			if (!string.IsNullOrEmpty(team.name))
			{
				// The first character is the placeholder until the image arrives; a team named
				// "Design" shows "D".
				nameTxt.text = team.name[0].ToString();
			}

			Port.TeamFolder folder = port.FindTeamContentHack(team.contentid) as Port.TeamFolder;
			currentTeam = folder;
			// Pending loads for an earlier team are cancelled before the new request, so only this
			// team's image should reach OnImageLoaded.
			logoSprite.sprite = null;
			imageLoader.CancelAllLoads();
			
			Wild.Assets.TextureParams textureParams = new Wild.Assets.TextureParams()
			{
				bounds = thumbnailsize
			};
			imageLoader.LoadImage(OnImageLoaded, folder, textureParams, "logo");
		}
		
		private void OnImageLoaded(Wild.Assets.TextureStatus status)
		{
			// On failure the initial stays visible; on success the sprite replaces it.
			if (status.ok)
			{
				logoSprite.sprite = status.texture.CreateSprite();
				nameTxt.text = "";
			}
		}
	}

	[RequireComponent(typeof(PortfolioTeamLogoVC))]
	public class PortfolioTeamOpenSwitchVC : PortfolioModeSwitchVC
	{
		private PortfolioTeamLogoVC logoVC;
		private string currentTeam;
		private string pendingTeam;
		
		public override void Init(PersonVC person)
		{
			base.Init(person);
			logoVC = gameObject.GetComponent<PortfolioTeamLogoVC>();
			logoVC.Init(person);
		}

		private void OnEnable()
		{
			// A team that was missing at the last SelectTeam is tried again each time the switch
			// is enabled.
			if (!string.IsNullOrEmpty(pendingTeam))
			{
				SelectTeam(pendingTeam);
			}
		}

		public void SelectTeam(string teamId)
		{
			// Selecting the team already shown does nothing.
			if (currentTeam == teamId) return;
			
			Port.Team newTeam = null;
			foreach(var t in port.teams)
			{
				if (t.id == teamId)
				{
					newTeam = t;
					break;
				}
			}
			//If there's no team, then the game is setting itself up (those switches are disabled/enabled at that time)
			if(newTeam == null){
				logoVC.Clear();
				pendingTeam = teamId;
				return;
			}
			currentTeam = teamId;
			// Once the team is found, the pending id is cleared so OnEnable stops retrying it.
			pendingTeam = "";
			logoVC.LoadTeamLogo(newTeam);
		}
	}

	public class PortfolioTeamSwitchVC : SwitchVC
	{
		private string teamId;
        
		protected override string switchFacetId
		{
			get
			{
				return Portfolio.GetTeamSwitchKey(person.id, teamId);
			}
		}

		public void Init(Port.Team team, PersonVC person)
		{
			// teamId is assigned before base.Init, so any read of switchFacetId from then on
			// includes this team.
			teamId = team.id;
			base.Init(person);
			
			var switchable = gameObject.GetComponent<PortfolioTeamSwitchable>();
			switchable.Init(team, person.id, type);
			// Only the local person's switch gets the pointer ray ability.
			if (person.IsLocal) SetupPointerRayAbility(switchable);
			
			PortfolioTeamLogoVC logoVC = gameObject.GetComponent<PortfolioTeamLogoVC>();
			logoVC.Init(person);
			logoVC.LoadTeamLogo(team);
		}
	}

	public class PortfolioTeamSwitchable : Switchable
	{
		private Port.Team team;

		private string _facetId;
		protected override string facetId
		{
			get
			{
				return _facetId;
			}
		}
		
		public void Init(Port.Team team, string personId, SwitchVC.SwitchType switchType)
		{
			Init(personId, switchType);
			this.team = team;
			// This key uses the same formula as PortfolioTeamSwitchVC.switchFacetId, so both sides
			// address the same team facet.
			_facetId = Portfolio.GetTeamSwitchKey(personId, team.id);
		}
		
		protected override void CallToAction()
		{
			base.CallToAction();
			// Only the owner sends the team change request; other viewers only run the base
			// action.
			if (isMine)
			{
				port.RequestTeamChange(team.id, new Port.RequestTeamChangeOpts());
			}
		}
	}
	}
