/*
 * Defines a method attribute holding a feature's display name, group, description and search
 * keywords. It also defines a settable FeatureInfo class with the same fields plus a callback name
 * for use at run time.
 */
using System;
using System.Windows.Forms;
using Dapper;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    // 功能注册属性
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class RENRIFENFeatureAttribute : Attribute
    {
        public string Name { get; }
        public string Group { get; }
        public string Description { get; }
        public string[] Keywords { get; }

        public RENRIFENFeatureAttribute(string name, string group, string description, params string[] keywords)
        {
            Name = name;
            Group = group;
            Description = description;
            // Keywords comes from the params array, so when no keywords are passed it is an empty
            // array rather than null.
            Keywords = keywords;
        }
    }

    // 运行时注册信息，保存完整调用名等元数据
    public class FeatureInfo
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public string CallbackName { get; set; }
        public string[] Keywords { get; set; }
    }
}
