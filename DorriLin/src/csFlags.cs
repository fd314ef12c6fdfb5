/*
 * Keeps static flags and values that the whole plugin reads and writes, such as the selected
 * object, delete and undo states, and angle-limit tracking. Only one copy exists for the process.
 */
using DorriLin.Objects;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace DorriLin
{
    class csFlags
    {
        internal static RhinoObject selectedobject;
        internal static Guid selectObjectId;
        internal static bool recursiveFlag = false;
        internal static bool circleFlag = false;
        internal static bool pistonFlag = false;
        internal static bool deleteFlag = false;
        internal static bool fixationNotFoundFlag = false;
        internal static bool loadPositionDeleteFlag = false;
        internal static bool onReplaceDeleteFlag = false;
        internal static bool undoFlag = false;
        internal static bool undoReplaceFlag = false;
        internal static bool pistonDeleteFlag = false;
        internal static bool atLimit = false;
        internal static double lastAngle = 0;
        internal static double limitAngle = 0;
        internal static int limitDirection = 0;
        /// <summary>
        /// Display material whose colour has alpha 128 and whose material transparency is 0.5.
        /// </summary>
        internal static DisplayMaterial material = new DisplayMaterial(Color.FromArgb(128, 152, 77, 158), 0.5);
        /// <summary>
        /// Guid is a value type, so this copies ucMain.PanelId once, when csFlags is initialized.
        /// </summary>
        internal static Guid PanelId = ucMain.PanelId;
    }
}
