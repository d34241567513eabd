/*
 * Names a group and lists its users; both fields start null.
 */
using System.Collections.Generic;

namespace Ixretix.Objects
{
    public class RolesGroup
    {
        public string Name;
        public List<string> Users;
    }
}
