/*
 * Event data naming a controller, an action and any string arguments. All three are fixed by the
 * constructor and exposed only through read-only properties.
 */
using System;

namespace GarroLio
{
    public class AutomationEventArgs : EventArgs
    {
        private string controllerName;
        private string action;
        private string[] args;
        /// <summary>
        /// Because args is a params array, a caller may list zero or more strings after the action;
        /// listing none gives an empty array rather than null.
        /// </summary>
        public AutomationEventArgs(string controllerName, string action, params string[] args)
        {
            this.controllerName = controllerName;
            this.action = action;
            this.args = args;
        }

        public string ControllerName
        {
            get
            {
                return controllerName;
            }
        }
        public string Action
        {
            get
            {
                return action;
            }
        }
        public string[] Args
        {
            get
            {
                // Returns the stored array itself, so a change to an element is seen by everyone
                // holding these event args.
                return args;
            }
        }

    }
}
