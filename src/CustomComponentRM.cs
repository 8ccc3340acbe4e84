using System.ComponentModel;
using SecureResources;

namespace ZennoRix.Tools {
    /// <summary>
    /// Replacement for ComponentResourceManager that prevents to crash if control's language 
    /// does not exist in identified assembly
    /// </summary>
    public class CustomComponentRM : ComponentResourceManager {
        private System.Reflection.Assembly primaryAssembly;
        private System.Reflection.Assembly rescueAssembly;
        private System.Type resourceType;

        /// <summary>
        /// Creates the resource manager on the primary (calling) assembly, with a rescue assembly
        /// </summary>
        /// <param name="primary">assembly whose resources are used when it has them</param>
        /// <param name="rescue">assembly used when the primary has no resources</param>
        /// <param name="t">type whose name and namespace name the resources</param>
        public CustomComponentRM(System.Reflection.Assembly primary, System.Reflection.Assembly rescue, System.Type t)
            : base(t) {
            primaryAssembly = primary;
            rescueAssembly = rescue;
            resourceType = t;
            MainAssembly = primaryAssembly;
            CheckResourcesAvailable();
        }

        /// <summary>
        /// Switches to the rescue (selected) assembly when resource strings cannot be read
        /// </summary>
        private void CheckResourcesAvailable() {
            try {
                // Probes the primary resources with the string whose id is 0; any exception here,
                // including one from the id lookup itself, swaps MainAssembly to the rescue
                // assembly.
                GetString(GetStringById(0));
            } catch {
                MainAssembly = rescueAssembly;
            }
        }

        /// <summary>
        /// Resolves a numeric id to an embedded string; the cast throws if the stored object is not
        /// a string.
        /// </summary>
        private static string GetStringById(int id) {
            return (string)ResourceVault.LoadEmbeddedString(id);
        }
    }
}
