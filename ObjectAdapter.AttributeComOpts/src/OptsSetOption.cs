using System;
using System.Reflection;

namespace ObjectAdapter.AttributeComOpts {

	public partial class Opts {
		/// <summary>
		/// Sets the option's field or property on its object with the reader that fits the
		/// member's type. A given switch that takes no value is a flag, so its bool member is true.
		/// </summary>
		private static void SetOption(Option o) {
			PropertyInfo property = o.member as PropertyInfo;
			FieldInfo field = o.member as FieldInfo;
			Type type = (property != null) ? property.PropertyType : field.FieldType;
			object value;

			if(type == typeof(bool))
				value = (!o.argRequired && !o.argOptional && opts.ContainsValue(o)) || getBool(o);
			else if(type == typeof(int))
				value = getInt(o);
			else if(type == typeof(DateTime))
				value = getDateTime(o);
			else
				value = getString(o);

			if(property != null)
				property.SetValue(o.parentObject, value, null);
			else
				field.SetValue(o.parentObject, value);
		}
	}
}
