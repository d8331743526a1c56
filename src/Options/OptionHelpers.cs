/*
 * Converts between typed option objects, whose public properties carry OctaOptionInfoAttribute,
 * and flat OptionsModel records that each hold one property's value as text. ToOptionCoreBase
 * groups records by IsletmeId, FirmaId and SubeId into one object per group, and assigns each
 * record's value through SetOptionValue and ValueToObject. ToOptionModel and the lookup and setter
 * methods go the other way through ToOptionsModel, which turns the property value back into text.
 * Property lookups use typeof of the generic type argument, so the compile-time type decides which
 * properties are seen. Values of double, int and bool are parsed and printed with the current
 * culture, and DefaultValue supplies text for null properties.
 */
using Telvenor.Exceptions;
using Telvenor.Helper.Documentation;
using Telvenor.Model.General;
using MongoDB.Bson;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Telvenor.Helper.Options
{
    public static class OptionHelpers
    {

        /// <summary>
        /// Rejects the whole input if any record's Modul differs from the module derived from
        /// TOptionCoreBase, so no object is built from mixed modules. An empty collection passes
        /// the check and gives an empty result.
        /// </summary>
        public static async Task<Collection<TOptionCoreBase>> ToOptionCoreBase<TOptionCoreBase>(this Collection<OptionsModel> optionsmodels) where TOptionCoreBase : OptionCoreBase, new()
        {
            string modul = await ModulName<TOptionCoreBase>();
            int farkliModulSayisi= optionsmodels.Count(t => t.Modul != modul);

            if (farkliModulSayisi > 0)
            {
                throw new TelvenorException<HelperHataKods>(HelperHataKods.FarklıModullerdenSecim);
            }

            Collection<TOptionCoreBase> optionCoreBases = new Collection<TOptionCoreBase>();

            // Each distinct triple of IsletmeId, FirmaId and SubeId becomes one object. For
            // example, four records spread over two SubeId values under the same firm give two
            // objects.
            var isletmeFirmaSubeList = optionsmodels.GroupBy(t => new { t.IsletmeId, t.FirmaId, t.SubeId }).ToList();

            foreach (var item in isletmeFirmaSubeList.Select(s => s.Key))
            {
                var values = optionsmodels.Where(t => t.IsletmeId == item.IsletmeId && t.FirmaId == item.FirmaId && t.SubeId == item.SubeId);
                TOptionCoreBase nOptionCoreBase = new TOptionCoreBase();
                nOptionCoreBase.IsletmeId = item.IsletmeId;
                nOptionCoreBase.FirmaId   = item.FirmaId;
                nOptionCoreBase.SubeId    = item.SubeId;

                foreach (OptionsModel itemval in values)
                {
                    // A record whose Name matches no property is skipped without error. A value
                    // that fails to parse throws and stops the whole conversion. If two records in
                    // a group share a Name, the later one wins.
                    await nOptionCoreBase.SetOptionValue(itemval);
                }

                optionCoreBases.Add(nOptionCoreBase);
            }

            return optionCoreBases;
        }

        /// <summary>
        /// Emits one record for each OctaOptionInfoAttribute on each public property, so properties
        /// without the attribute are left out. The order follows GetProperties, which does not
        /// guarantee declaration order.
        /// </summary>
        public static async Task<Collection<OptionsModel>> ToOptionModel<TOptionCoreBase>(this TOptionCoreBase optionCoreBase) where TOptionCoreBase : OptionCoreBase
        {
            Collection<OptionsModel> coll = new Collection<OptionsModel>();

            PropertyInfo[] properties = typeof(TOptionCoreBase).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                var item = properties[i];

                object[] attributes = item.GetCustomAttributes(true);

                for (int k = 0; k < attributes.Length; k++)
                {
                    var attribute = attributes[k];

                    if (attribute is OctaOptionInfoAttribute optionInfo)
                    {
                        coll.Add(await optionCoreBase.ToOptionsModel(item, optionInfo));
                    }
                }
            }

            return coll;
        }

        /// <summary>
        /// Returns the first property whose attribute carries the given ParamId, or null when none
        /// does. The result is a snapshot of the current value as text.
        /// </summary>
        public static async Task<OptionsModel> GetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, int paramId) where TOptionCoreBase : OptionCoreBase
        {
            PropertyInfo[] properties = typeof(TOptionCoreBase).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                var item = properties[i];

                object[] attributes = item.GetCustomAttributes(true);

                for (int k = 0; k < attributes.Length; k++)
                {
                    var attribute = attributes[k];

                    if (attribute is OctaOptionInfoAttribute optionInfo)
                    {
                        if (optionInfo.ParamId == paramId)
                        {
                            return await optionCoreBase.ToOptionsModel(item, optionInfo);    
                        }
                        
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The name match is exact and case-sensitive. A matching property without the attribute
        /// returns null at once instead of searching further.
        /// </summary>
        public static async Task<OptionsModel> GetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase,string paramname) where TOptionCoreBase : OptionCoreBase
       {
            PropertyInfo[] properties = typeof(TOptionCoreBase).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                var item = properties[i];

                if (item.Name == paramname)
                {
                    object[] attributes = item.GetCustomAttributes(true);

                    for (int k = 0; k < attributes.Length; k++)
                    {
                        var attribute = attributes[k];

                        if (attribute is OctaOptionInfoAttribute optionInfo)
                        {
                            return await optionCoreBase.ToOptionsModel(item, optionInfo);

                        }
                    }

                    return null;
                }
                
            }

            return null;
        }

        /// <summary>
        /// Matches by property Name only, without checking for the attribute, and assigns the
        /// converted ParamValue. When no property matches, the object is left unchanged.
        /// </summary>
        public static async Task SetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, OptionsModel optionsModel) where TOptionCoreBase : OptionCoreBase
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));

            PropertyInfo[] properties = typeof(TOptionCoreBase).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                var item = properties[i];

                if (item.Name == optionsModel.Name)
                {
                    // ValueToObject throws before SetValue runs, so a bad value leaves the
                    // property as it was.
                    item.SetValue(optionCoreBase, optionsModel.ParamValue.ValueToObject(item.PropertyType));
                    break;
                }
            }


        }

        /// <summary>
        /// Converts before assigning, so a parse failure throws and leaves the property unchanged.
        /// On success it returns the record rebuilt from the new value, and it returns null when no
        /// attribute has the ParamId.
        /// </summary>
        public static async Task<OptionsModel> SetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase,int paramId, string value) where TOptionCoreBase : OptionCoreBase
        {
            PropertyInfo[] properties = typeof(TOptionCoreBase).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                var item = properties[i];

                object[] attributes = item.GetCustomAttributes(true);

                for (int k = 0; k < attributes.Length; k++)
                {
                    var attribute = attributes[k];

                    if (attribute is OctaOptionInfoAttribute optionInfo)
                    {
                        if (optionInfo.ParamId == paramId)
                        {
                            item.SetValue(optionCoreBase, value.ValueToObject(item.PropertyType));
                            return await optionCoreBase.ToOptionsModel(item, optionInfo);
                        }
                        
                    }

                }

            }

            return null;
        }

       

        /// <summary>
        /// Works like the ParamId overload but is keyed on the property name. A name whose property
        /// lacks the attribute is not assigned and gives null.
        /// </summary>
        public static async Task<OptionsModel> SetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, string paramname, string value) where TOptionCoreBase : OptionCoreBase
        {
            PropertyInfo[] properties = typeof(TOptionCoreBase).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                var item = properties[i];

                if (item.Name == paramname)
                {
                    object[] attributes = item.GetCustomAttributes(true);

                    for (int k = 0; k < attributes.Length; k++)
                    {
                        var attribute = attributes[k];

                        if (attribute is OctaOptionInfoAttribute optionInfo)
                        {
                            item.SetValue(optionCoreBase, value.ValueToObject(item.PropertyType));
                            return await optionCoreBase.ToOptionsModel(item, optionInfo);

                        }
                    }
                }

            }

            return null;
        }

        /// <summary>
        /// Builds one record from the property's current value. The three ids come from the object,
        /// and ParamId and GroupName come from the attribute.
        /// </summary>
        private static async Task<OptionsModel> ToOptionsModel<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, PropertyInfo item, OctaOptionInfoAttribute optionInfo) where TOptionCoreBase : OptionCoreBase
        {
            OptionsModel rval = new OptionsModel();
            rval.IsletmeId = optionCoreBase.IsletmeId;
            rval.FirmaId = optionCoreBase.FirmaId;
            rval.SubeId = optionCoreBase.SubeId;
           
            rval.ParamId = optionInfo.ParamId;
            rval.Name = item.Name;
            rval.GroupName = optionInfo.GroupName;
            rval.Modul = await ModulName<TOptionCoreBase>(optionCoreBase);

            rval.Summary = item.GetSummary();

            // For nullable types the underlying type name is stored, so int? and int both give
            // "Int32" and double? gives "Double".
            if (Nullable.GetUnderlyingType(item.PropertyType) != null)
            {
                rval.ParamType = Nullable.GetUnderlyingType(item.PropertyType).Name;
            }
            else
            {
                rval.ParamType = item.PropertyType.Name;
            }

            // Null values, possible for nullables and strings, are replaced by DefaultValue, so a
            // null int? becomes "0". Other values use ToString, so a bool becomes "True" or
            // "False", which bool.TryParse reads back.
            if (item.GetValue(optionCoreBase, null) == null) rval.ParamValue = DefaultValue(item.PropertyType); else rval.ParamValue = item.GetValue(optionCoreBase).ToString();
           

            return rval;
        }

        public static async Task<string> ModulName<TOptionCoreBase>() where TOptionCoreBase : OptionCoreBase
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));
            // The module is the first two dot-separated segments of the type's full name, e.g.
            // "Telvenor.Stok.Options.X" gives "Telvenor.Stok"; a type with fewer than two segments
            // throws IndexOutOfRangeException.
            string[] segments = typeof(TOptionCoreBase).FullName.Split(".");
            string modul = segments[0] + "."+ segments[1];
            return modul;
        }

        /// <summary>
        /// The instance is not inspected, because the module comes from the generic argument. A
        /// call through a base-typed variable therefore gives the base type's module.
        /// </summary>
        public static async Task<string> ModulName<TOptionCoreBase>(this TOptionCoreBase optionCoreBase) where TOptionCoreBase : OptionCoreBase
        {
            return await ModulName<TOptionCoreBase>();
        }

        /// <summary>
        /// Gives text for a missing value that ValueToObject can parse back. That is "0" for int
        /// and double, "False" for bool, and empty text for string and every other type.
        /// </summary>
        public static string DefaultValue(this Type type)
        {

            if (type == typeof(int) ||
            type == typeof(Int32) ||
            type == typeof(double) ||
            type == typeof(int?) ||
            type == typeof(Int32?) ||
            type == typeof(double?)) return "0";
            else if (type == typeof(bool?) ||
               type == typeof(bool)) return "False";
            else if (type == typeof(string)) return "";

            return "";
        }

        /// <summary>
        /// Parses text into a boxed value of the property type, and nullable targets receive the
        /// plain parsed value. Numeric or bool text that does not parse throws TelvenorException
        /// with ValueParamTypeFarkli. For example, "12" with int? gives a boxed 12, and "abc" with
        /// int throws.
        /// </summary>
        public static object ValueToObject(this string val, Type type)
        {
            if (type == typeof(double) ||
            type == typeof(double?))
            {
                bool b=double.TryParse(val, out double result);
                if (!b) throw new TelvenorException<HelperHataKods>(HelperHataKods.ValueParamTypeFarkli);
                return result;
            }
            else if (type == typeof(int) ||
            type == typeof(Int32) ||
            type == typeof(int?) ||
            type == typeof(Int32?))
            {
                bool b=int.TryParse(val, out int result);
                if (!b) throw new TelvenorException<HelperHataKods>(HelperHataKods.ValueParamTypeFarkli);
                return result;
            }
            else if (type == typeof(bool?) ||
               type == typeof(bool))
            {
                bool b=bool.TryParse(val, out bool result);
                if (!b) throw new TelvenorException<HelperHataKods>(HelperHataKods.ValueParamTypeFarkli);
                return result;

            }
                
            else if (type == typeof(string))
            {
                // The literal text "null" maps to an empty string, and a null reference passes
                // through unchanged.
                return val=="null"? "": val;
            }
                

            // Types other than double, int, bool and string, and their nullables, get an empty
            // string back.
            return "";
        }


    }




}
