/*
 * Reads a JSON array of team objects into Teams. ReadTeam starts each team with a default color
 * and Active status, then lets each known key override a field. It hands status, features and logo
 * to small helpers, and ReadTeamStatus in turn uses ReadDate for the trial expiry. Non-object
 * elements are skipped, and null or non-array input gives an empty Teams.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
    internal static class TeamIo
    {
        public static Teams ReadTeams(JSONNode n)
        {
            Teams teams = new Teams();

            if (n == null)
                return teams;

            JSONArray arr = n.AsArray;
            if (arr == null)
                return teams;

            foreach (JSONNode t in arr)
            {
                Team team = ReadTeam(t);
                if (team != null)
                    teams._teams.Add(team);
            }

            return teams;
        }

        private static Team ReadTeam(JSONNode n)
        {
            JSONClass obj = n as JSONClass;
            if (obj == null)
                return null;

            Team team = new Team();
            // These defaults are applied before the keys, so a team without "wcolor" or "wstatus"
            // still has a color and an Active status.
            team.color = Color.ColorFromDb("#002BFF");
            team.status = new Team.Status() { mode = Team.Status.Mode.Active };

            foreach (KeyValuePair<string, JSONNode> value2 in obj)
            {
                switch (value2.Key)
                {
                    case "wid":
                        team.id = (string)value2.Value;
                        break;
                    case "wname":
                        team.name = (string)value2.Value;
                        break;
                    case "wcolor":
                        team.color = Color.ColorFromDb((string)value2.Value);
                        break;
                    case "wlicense":
                        team.license = (string)value2.Value;
                        break;
                    case "wroles":
                        team.roles = (string)value2.Value;
                        break;
                    case "wstatus":
                        // The whole status is replaced, so a "wstatus" without a recognised
                        // monthly state sets the mode back to Active.
                        team.status = ReadTeamStatus(value2.Value);
                        break;
                    case "wcontent":
                        team.contentid = (string)value2.Value;
                        break;
                    case "wexpired":
                        team.expired = value2.Value.AsBool;
                        break;
                    case "wfeatures":
                        team.features = ReadFeatures(value2.Value);
                        break;
                    case "wref-logo":
                        team.logo = ReadWref(value2.Value);
                        break;
                    case "waccounttype":
                        team.accountType = (string)value2.Value;
                        break;
                }
            }

            return team;
        }

        /// <summary>
        /// Looks only at wstatus inside wmonthly. "canceled" gives Canceled, and "trialing" gives
        /// Trial plus the expiry from wtrialexpiry. Anything else, including a missing wmonthly,
        /// keeps Active.
        /// </summary>
        private static Team.Status ReadTeamStatus(JSONNode n)
        {
            Team.Status status = new Team.Status() { mode = Team.Status.Mode.Active };
            if (n != null)
            {
                JSONNode monthly = n["wmonthly"];
                if (monthly != null)
                {
                    JSONNode value = monthly["wstatus"];
                    if (value != null)
                    {
                        switch (value.Value)
                        {
                            case "canceled":
                                status.mode = Team.Status.Mode.Canceled;
                                break;
                            case "trialing":
                                status.mode = Team.Status.Mode.Trial;
                                status.trialExpiry = ReadDate(monthly["wtrialexpiry"]);
                                break;
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// A non-array gives null, while an empty array gives an empty result. Empty strings are
        /// dropped, so ["a","","b"] gives ["a","b"].
        /// </summary>
        private static string[] ReadFeatures(JSONNode n)
        {
            JSONArray arr = n.AsArray;
            if (arr == null)
                return null;

            var list = new List<string>();
            foreach (JSONNode n2 in arr)
            {
                string feature = n2;
                if (string.IsNullOrEmpty(feature))
                    continue;

                list.Add(feature);
            }
            return list.ToArray();
        }

        /// <summary>
        /// A null node gives null; a missing wref or wtag key leaves the matching field at its
        /// default.
        /// </summary>
        private static Team.Wref ReadWref(JSONNode n)
        {
            if (n == null)
                return null;

            Team.Wref wref = new Team.Wref();

            JSONNode value;
            if ((value = n["wref"]) != null)
                wref.wref = value.Value;

            if ((value = n["wtag"]) != null)
                wref.wtag = value.Value;

            return wref;
        }

        /// <summary>
        /// String values are parsed with DateTime.Parse, which follows the current culture; a parse
        /// error is logged and falls through. Int-tagged values are Unix seconds converted through
        /// DateTimeOffset, so 0 gives the Unix epoch. Every other case returns default(DateTime),
        /// which equals DateTime.MinValue.
        /// </summary>
        private static DateTime ReadDate(JSONNode n)
        {
            if (n == null)
                return new DateTime();

            if (n.Tag == JSONBinaryTag.Value)
            {
                try
                {
                    return DateTime.Parse(n.Value);
                }
                catch (Exception e)
                {
                    Api.Logger.Log("Sdk.ReadDate() error " + e.Message);
                }
            }
            else if (n.Tag == JSONBinaryTag.IntValue)
            {
                return DateTimeOffset.FromUnixTimeSeconds(n.AsInt).DateTime;
            }

            return new DateTime();
        }
    }
}
