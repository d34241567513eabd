/*
 * Works out a user's permission flags from a list of secured entries. Entries are split by type; a
 * first pass ORs together every entry naming the user directly, and only if that grants nothing
 * does a second pass OR in entries matching the user's groups. User notations are expanded against
 * the given process by ReplacementLogic.Parse before comparison.
 */
using System.Collections.Generic;
using System.Linq;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.Objects;

namespace Ixretix.Workflows.Logic
{
    public class SecurityLogic
    {
        public static Capture.Objects.Models.Permissions GetPermissions(string name, string[] userGroups, List<Capture.Objects.Models.SecuredUser> securedUsers, Process process = null)
        {
            // A null list yields the zero flag value.
            if (securedUsers == null)
                return 0;

            // Lower-casing both sides makes the comparisons below case-insensitive; a null group
            // list becomes empty so Contains needs no null check.
            userGroups = userGroups?.Select(s => s.ToLower()).ToArray() ?? new string[0];
            // Keeps the part after the last backslash, e.g. "CORP\\Alice" becomes "alice"; with no
            // backslash LastIndexOf gives -1 and the whole name is kept.
            name = name.Substring(name.LastIndexOf("\\", System.StringComparison.Ordinal) + 1).ToLower();

            var users = new List<SecuredUser>();
            var groups = new List<SecuredUser>();
            var notationUsers = new List<SecuredUser>();
            var notationGroups = new List<SecuredUser>();

            foreach (var user in securedUsers)
            {
                if (user.Type == UserOrGroupTypes.User || user.Type == UserOrGroupTypes.Empty)
                    users.Add(user);

                if (user.Type == UserOrGroupTypes.Group)
                    groups.Add(user);

                if (user.Type == UserOrGroupTypes.UserNotation)
                    notationUsers.Add(user);

                if (user.Type == UserOrGroupTypes.GroupNotation)
                    notationGroups.Add(user);
            }

            // Only user notations go through Parse, so only they require a process.
            if (notationUsers.Any() && process == null)
                throw new System.Exception("Cannot resolve notations without process");

            var permissions = Capture.Objects.Models.Permissions.NoAccess;

            foreach (var user in users)
            {
                // Plain user entries compare the full lower-cased entry name, with no prefix
                // stripped.
                if (name == user.Name.ToLower())
                    permissions |= user.Permissions;
            }

            // Group-notation entries are also matched against the user's own name here, after
            // stripping their prefix.
            foreach (var group in notationGroups)
            {
                var stripped = group.Name.Substring(group.Name.LastIndexOf("\\", System.StringComparison.Ordinal) + 1);

                if (name == stripped.ToLower())
                    permissions |= group.Permissions;
            }

            foreach (var user in notationUsers)
            {
                var parsedName = ReplacementLogic.Parse(user.Name, process);
                var stripped = parsedName.Substring(parsedName.LastIndexOf("\\", System.StringComparison.Ordinal) + 1);

                if (name == stripped.ToLower())
                    permissions |= user.Permissions;
            }

            //If any individual permissions are set, return
            if (permissions > 0)
                return permissions;
           
            //If they were none, check group permissions
            foreach (var group in groups)
            {
                // Group matches use whole lower-cased names, so "CORP\\Staff" matches only a group
                // string that includes the prefix; because this pass runs only when the user
                // passes grant nothing, a matching user entry hides any extra flags a group would
                // add.
                if (userGroups.Contains(group.Name.ToLower()))
                    permissions |= group.Permissions;
            }

            foreach (var group in notationGroups)
            {
                if (userGroups.Contains(group.Name.ToLower()))
                    permissions |= group.Permissions;
            }

            foreach (var user in notationUsers)
            {
                var parsedName = ReplacementLogic.Parse(user.Name, process);

                if (userGroups.Contains(parsedName.ToLower()))
                    permissions |= user.Permissions;
            }
            return permissions;
        }
    }
}
