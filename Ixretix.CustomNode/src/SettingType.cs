/*
 * Serializable kinds of setting value, used by Setting.Type.
 */
using System;

namespace Ixretix.CustomNode
{
    [Serializable]
    public enum SettingType
    {
        String, 
        Int, 
        Boolean, 
        List, 
        ImportLocation
    }
}
