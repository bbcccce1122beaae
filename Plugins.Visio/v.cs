// The string table's decryptor is hidden: no body ships with this build (see README), so every
// string lookup, and with it every document lookup of this retriever, fails here.
internal static class v
{
    public static System.IO.Stream ep(System.IO.Stream stream) =>
        throw new System.NotSupportedException("The plug-in's string table is hidden and not shipped with this build.");
}
