using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Maps a property to the element path and the numbered code it has in the DDI schema.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class CodeMappingAttribute : Attribute
    {
        public CodeMappingAttribute(string path, string code)
        {
            this.Path = path;
            this.Code = code;
        }

        public string Path { get; }

        public string Code { get; }
    }
}
