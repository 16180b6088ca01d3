namespace LDE
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents the database the client is connected to.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F901-3218-11D4-847A-0050DA346D7F")]
    public interface Database
    {
        /// <summary>
        /// Gets the name of the server of the active connection.
        /// </summary>
        [System.Runtime.InteropServices.DispId(101)]
        string ActiveServerName
        {
            [System.Runtime.InteropServices.DispId(101)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Looks up a configuration value of the database, null when it has none.
        /// </summary>
        [System.Runtime.InteropServices.DispId(102)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string LookupConfiguration([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);
    }

    /// <summary>
    /// Represents a user.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F902-3218-11D4-847A-0050DA346D7F")]
    public interface User
    {
        /// <summary>
        /// Gets the user's record (coworker card).
        /// </summary>
        [System.Runtime.InteropServices.DispId(103)]
        Record Record
        {
            [System.Runtime.InteropServices.DispId(103)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Represents a record.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F903-3218-11D4-847A-0050DA346D7F")]
    public interface Record
    {
        /// <summary>
        /// Gets the fields of the record.
        /// </summary>
        [System.Runtime.InteropServices.DispId(104)]
        Fields Fields
        {
            [System.Runtime.InteropServices.DispId(104)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Gets a field of the record by name.
        /// </summary>
        [System.Runtime.InteropServices.DispId(0)]
        object this[[System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name]
        {
            [System.Runtime.InteropServices.DispId(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Gets the value of a field by name.
        /// </summary>
        [System.Runtime.InteropServices.DispId(105)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        object get_Value([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);
    }

    /// <summary>
    /// Represents the fields of a record.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F904-3218-11D4-847A-0050DA346D7F")]
    public interface Fields
    {
        /// <summary>
        /// Tells whether a field of that name exists.
        /// </summary>
        [System.Runtime.InteropServices.DispId(106)]
        bool Exists([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);
    }

    /// <summary>
    /// Represents the options of a field.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F905-3218-11D4-847A-0050DA346D7F")]
    public interface Options
    {
        /// <summary>
        /// Finds an option, null when none fits.
        /// </summary>
        [System.Runtime.InteropServices.DispId(107)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object Lookup([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Value, [System.Runtime.InteropServices.In] LookupOptionEnum Option);
    }

    /// <summary>
    /// Represents an option of a field.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F906-3218-11D4-847A-0050DA346D7F")]
    public interface Option
    {
        /// <summary>
        /// Gets the key of the option.
        /// </summary>
        [System.Runtime.InteropServices.DispId(108)]
        string Key
        {
            [System.Runtime.InteropServices.DispId(108)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
    }
}
