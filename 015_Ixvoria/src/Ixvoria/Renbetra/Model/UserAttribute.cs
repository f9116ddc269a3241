using System;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Provides a key-value pair that represents simple user metadata.
    /// </summary>
    /// <remarks>
    /// <para>UserAttributes provide an easy-to-program mechanism for extending the core metadata model
    /// of the MetadataSystem with user-specified keys.</para>
    /// <para>Unlike structured custom fields, they are extensions to the core fields on a type and directly
    /// part of the model. This makes it easier for fields that are variableNames (short, readable constants that
    /// are context-independent) to be defined and part of the index.</para> 
    /// <para>For instance, in a context where short, name-like keys are necessary, this allows a human
    /// readable index to be built using regular, searchable keys. Traditionally, those keys would be structured,
    /// which makes them more difficult to use.
    /// UserAttributes are trivially extensible in code.</para>
    /// <para>An example of using UserAttributes might be to store the different business process names from different
    /// departments. For instance, you could easily provide short, readable names for each business process, and then
    /// tag all items that should be part of that process.
    /// For instance, one attribute might be “sda - Survey Design and Administration” and “dpr - Data Processing and Review.”
    ///
    /// By making those readable short names, even though they’re not “codes”, it makes the data easier to
    /// retrieve and work with.
    /// </para>
    /// <para>An advantage over labeled custom fields is that the keys of the user attributes are indexed like
    /// REPOSITORY_STRING_FIELD_ variables so searches like: “Attributes/Value:dpr” are possible.</para>
    /// </remarks>
    public class UserAttribute : NotificationObject
    {
        #region Fields
        private CodeValue KeyField;
        private CodeValue ValueField;
        #endregion

        #region Properties
        /// <summary>
        /// Specifies a code value separator key for the user attribute,
        /// for instance, “dpr” for “Data Processing and Review.”
        /// </summary>
        public CodeValue Key
        {
            get
            {
                return KeyField;
            }
            set
            {
                // object.Equals falls back to reference equality for CodeValue here, so assigning
                // an equal-looking new CodeValue still counts as a change.
                if (object.Equals(KeyField, value))
                    return;
                KeyField = value;
                // Only replacing the whole Key raises an event. Edits to the existing CodeValue's
                // own properties are not forwarded by this class.
                this.OnPropertyChanged("Key");
            }
        }
        /// <summary>
        /// Specifies the value of the key-value pair.
        /// </summary>
        /// <remarks>
        /// Key-values are single-valued to make it simpler to sort, index, and handle. They are not multi-valued and do not need to
        /// be translated to be part of this key-value pair. If you want to do internationalizable metadata, you can use structured
        /// custom fields instead.
        /// </remarks>
        public CodeValue Value
        {
            get
            {
                return ValueField;
            }
            set
            {
                if (object.Equals(ValueField, value))
                    return;
                ValueField = value;
                // The Value property behaves the same way: only assigning a different CodeValue
                // instance is reported.
                this.OnPropertyChanged("Value");
            }
        }
        #endregion
    }
}
