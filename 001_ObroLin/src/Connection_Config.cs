using System;
using System.Collections.Generic;
using System.Reflection;


namespace ObroLin
{
    /// <summary>
    /// Base for connection settings that are read and written by public field name through
    /// reflection; properties and non-public fields are not reached.
    /// </summary>
    public abstract class Connection_Config
    {
        /// <summary>
        /// function to set Param value via reflection
        /// </summary>
        /// <param name="Param">parameter name</param>
        /// <param name="value">parameter value</param>
        /// <returns>true if set is success; false if param is illegal or assignment failed</returns>
        public virtual bool setParamValueIfExist(string Param, Object value)
        {
            try
            {
                // GetField matches public fields only and is case-sensitive, so the name must
                // match exactly.
                FieldInfo f = this.GetType().GetField(Param);
                if (null == f)
                    return false;

                // Throws, and so returns false, when the value cannot be assigned to the field
                // type; no conversion is attempted.
                f.SetValue(this, value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// function to get Param value via reflection 
        /// </summary>
        /// <param name="Param">parameter name</param>
        /// <returns>parameter value, false if param doesn't exist or null on exception</returns>
        public virtual Object getParamValueIfExist(string Param)
        {
            try
            {
                FieldInfo f = this.GetType().GetField(Param);
                // An unknown name returns boxed false, so callers cannot tell a missing field from
                // a bool field holding false.
                if (null == f)
                    return false;

                return f.GetValue(this);
            }
            catch (Exception)
            {
                // Any reflection failure yields null rather than propagating.
                return null;
            }
        }

        /// <summary>
        /// function to get all pararms name via reflection
        /// </summary>
        /// <returns>list of params names as string[]</returns>
        public virtual string[] getParamNames()
        {
            List<string> paraNames = new List<string>();
            try
            {
                // Lists public fields only, including inherited public ones.
                FieldInfo[] allParams = this.GetType().GetFields();
                if (allParams == null)
                    return paraNames.ToArray();

                for (int i = 0; i < allParams.Length; i++)
                {
                    paraNames.Add(allParams[i].Name);
                }
                return paraNames.ToArray();
            }
            catch (Exception)
            {
                return paraNames.ToArray();
            }
        }

    }
}
