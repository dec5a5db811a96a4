/*
 * Describes one node of an archive's package tree: its id, where its content lies and how many
 * bytes it spans, a type code, and links to its parent and children. The constructor sizes the
 * Children array, and the caller fills its slots.
 */
namespace PelneNex.Reading
{
    public class ReaderPackage
    {
        public readonly long Identifier;
        public readonly long ContentOffset;
        public readonly long ContentBytes;
        public readonly ushort ContentType;
        /// <summary>
        /// Codes 1000 through 1999 are primary: 1000 counts, 2000 does not.
        /// </summary>
        public bool IsPrimary => ContentType >= 1000 && ContentType < 2000;
        public readonly ReaderPackage Parent;
        public readonly ReaderPackage[] Children;
        public readonly ReaderPackage Predecessor;
        public readonly ReaderPackage Successor;

        /// <summary>
        /// Room is made for <paramref name="childCount"/> children, which the caller fills in.
        /// </summary>
        public ReaderPackage(long identifier = 0, long contentOffset = 0, long contentBytes = 0, ushort contentType = 0, ReaderPackage parent = null, int childCount = 0)
        {
            (Identifier, ContentOffset, ContentBytes, ContentType, Parent) = (identifier, contentOffset, contentBytes, contentType, parent);
            // Every slot starts null until the caller assigns it.
            Children = new ReaderPackage[childCount];
        }

        public override string ToString()
        {
            // Parent id and child count appear only when present, e.g. "[1001] #5(#2)(x3)
            // offset=1,024 content=64b", with separators from the current culture.
            return $"[{ContentType}] #{Identifier}{(Parent != null ? $"(#{Parent.Identifier})" : "")}{(Children?.Length > 0 ? $"(x{Children.Length})" : "")} offset={ContentOffset:N0} content={ContentBytes:N0}b";
        }
    }
}
