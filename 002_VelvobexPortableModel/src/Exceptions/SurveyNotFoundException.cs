/*
 * Exceptions for survey records that are missing or not accessible by the user. The abstract base
 * lets callers catch the header and template cases together, and each subclass builds its message
 * from the Guid.
 */
using System;

namespace Velvobex.Portable.Model.Exceptions
{
    public abstract class SurveyNotFoundException : Exception
    {
        protected SurveyNotFoundException(string message) : base(message)
        {
        }
    }

    public class SurveyHeaderNotFoundException : SurveyNotFoundException
    {
        public SurveyHeaderNotFoundException(Guid id)
            : base(String.Format("Survey header {0} was not found or not accessible by user", id))
        {
        }
    }

    public class SurveyTemplateNotFoundException : SurveyNotFoundException
    {
        public SurveyTemplateNotFoundException(Guid id) : base(
            String.Format("Survey template {0} was not found or not accessible by user", id))
        {
        }
    }
}
