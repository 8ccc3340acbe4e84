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
