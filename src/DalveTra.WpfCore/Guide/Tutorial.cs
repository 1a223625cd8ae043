/*
 * Starts a tutorial by stopping any running one, linking its steps back to it, showing the first
 * step and registering it with Controller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalveTra.WpfCore.Guide
{
    public class Tutorial
    {
        public string Name { get; set; }

        public List<Step> Steps { get; set; }

        public void Start() 
        {
            Controller.RunningTutorial?.Stop();

            Steps.ForEach(s => { s.ParentTutorial = this; });
            Steps.FirstOrDefault()?.Show();

            Controller.RunningTutorial = this;
        }

        internal void Stop() 
        {
            // Closes every step but leaves Controller.RunningTutorial set.
            Steps.ForEach(s => { s.Close(); });
        }
    }
}
