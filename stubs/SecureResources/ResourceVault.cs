// Stand-in for the outside SecureResources library, which hands out the code's hidden strings by
// number. Their text is not this project's to hold or decode, so this stand-in holds none of it:
// it answers each id with a marker that names the id ("#106"), so that the callers run.
namespace SecureResources {
    public static class ResourceVault {
        public static object LoadEmbeddedString(int id) {
            return "#" + id;
        }
    }
}
