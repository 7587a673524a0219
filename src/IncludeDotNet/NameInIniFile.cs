namespace IncludeDotNet
{
    using System;

    #region Classes

    /// <summary>Identifies a specific name for the corresponding key for a poco class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class NameInIniFile : Attribute
    {
        #region Public Constructors and Destructors

        /// <summary>Initializes a new instance of the <see cref="NameInIniFile"/> class.</summary>
        /// <param name="name">The name.</param>
        public NameInIniFile(string name)
        {
            Name = name;
        }

        #endregion

        #region Public Properties

        /// <summary>Gets the name.</summary>
        public string Name { get; set; }

        #endregion
    }

    #endregion
}
