using System;

namespace Fennelia.Utilities
{
    /// <summary>
    /// The content profiles a value can be tagged for.
    /// </summary>
    public enum ContentProfileType
    {
        MobileLowEnd,
    }

    /// <summary>
    /// Metadata: tags a value for a content profile.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class ContentProfileAttribute : Attribute
    {
        public ContentProfileType Profile { get; }

        public ContentProfileAttribute(ContentProfileType profile)
        {
            Profile = profile;
        }
    }
}
