/*
 * Shows a row of team switches under switchHolder: one is instantiated from the template for each
 * team id that can be displayed, plus an optional shared home switch. ShowTeams adds the switches
 * and OnDisable removes them. Created switches are de-initialised and destroyed, while the home
 * switch is only hidden and kept for the next call. Init must run first so that port and the home
 * switch are set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class PortfolioTeamListVC : VCComponent
    {
        public PortfolioTeamSwitchVC teamSwitchTemplate;
        private List<PortfolioTeamSwitchVC> currentSwitches = new List<PortfolioTeamSwitchVC>();
        public Transform switchHolder;
        
        private PortfolioHomeSwitchVC homeSwitch;
        
        public void Init(PersonVC person, PortfolioHomeSwitchVC homeSwitch = null)
        {
            base.Init(person);
            this.homeSwitch = homeSwitch;
        }
        
        public void ShowTeams(List<string> teamIds, bool isHomeSpace)
        {
            // The home switch is moved into the holder at its local origin on every call.
            if (homeSwitch != null)
            {
                homeSwitch.gameObject.SetActive(true);
                homeSwitch.transform.SetParent(switchHolder, false);
                homeSwitch.transform.localPosition = Vector3.zero;
                // Only adds once - will not duplicate
                if (!currentSwitches.Contains(homeSwitch))
                {
                    currentSwitches.Add(homeSwitch);
                }
            }
            
            // With no team ids, only the home switch is shown.
            if (teamIds == null) return;

            foreach (string teamId in teamIds)
            {
                // An id that FindById does not resolve gives null, which DisplayTeam rejects, so
                // no switch is made for it.
                Port.Team team = port.teams.FindById(teamId);
                if (DisplayTeam(team, isHomeSpace))
                {
                    currentSwitches.Add(CreateTeamSwitch(team));
                }
            }
        }

        private static bool DisplayTeam(Port.Team team, bool isHomeSpace)
        {
            if (team == null)
            {
                return false;
            }
            
            if (isHomeSpace && team.IsIntegration())
            {
                // Don't put navigation to lobbies in home space
                return false;
            }

            return true;
        }
        
        public void OnDisable()
        {
            foreach (PortfolioTeamSwitchVC teamSwitch in currentSwitches)
            {
                // The home switch is passed in through Init rather than created here, so it is
                // only hidden below and is not destroyed.
                if (teamSwitch != homeSwitch)
                {
                    teamSwitch.DeInit();
                    Destroy(teamSwitch.gameObject);
                }
            }
            
            if (homeSwitch != null)
            {
                homeSwitch.gameObject.SetActive(false);
            }
            // Clearing the list lets the next ShowTeams start from an empty row.
            currentSwitches.Clear();
        }
        
        private PortfolioTeamSwitchVC CreateTeamSwitch(Port.Team team)
        {
            PortfolioTeamSwitchVC switchVc = Instantiate(teamSwitchTemplate, switchHolder);
            switchVc.Init(team, person);
            return switchVc;
        }
    }
}
