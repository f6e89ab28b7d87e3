/*
 * Describes a configurable entry with a title, help text, an optional template, optional group and
 * user, an int icon and a config string. SurveyHomeItemConfig is a typed shape holding a function
 * name, single-instance options and a confirmation question.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class SurveyHomeItem
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string HelpText { get; set; }
        public Guid? SurveyTemplateId { get; set; }
        public bool Enabled { get; set; }
        public int Icon { get; set; }
        public string Colour { get; set; }
        public Guid? Group { get; set; }
        public Guid? User { get; set; }
        public string Config { get; set; }
        public string Product { get; set; }
    }

    public class SurveyHomeItemConfig
    {
        public string Function { get; set; }
        public SingleInstanceConfig SingleInstance { get; set; }
        public string ConfirmationQuestion { get; set; }

        public class SingleInstanceConfig
        {
            public bool Enabled { get; set; }
            public string BackAction { get; set; }

            /// <summary>
            /// Obsolete members still hold values, but any code that uses them gets a compiler
            /// warning pointing to ConfirmationQuestion.
            /// </summary>
            [Obsolete("Use ConfirmationQuestion instead")]
            public string ConfirmCompleteMessageOverride { get; set; }

            [Obsolete("Use ConfirmationQuestion instead")]
            public string ConfirmCancelMessage { get; set; }
        }
    }
}
