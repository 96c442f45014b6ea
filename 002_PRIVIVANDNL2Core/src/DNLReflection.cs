namespace PRIVIVAN.DNL2.Core
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// Attribute look-ups used to bind end point types and settings by name.
	/// </summary>
	public static class DNLReflection
	{
		/// <summary>
		/// Attributes of type T on the given type (inherited ones included).
		/// </summary>
		public static List<T> FindAttribute<T>(Type type) where T : Attribute
		{
			return type.GetCustomAttributes(typeof(T), true).Cast<T>().ToList();
		}

		/// <summary>
		/// Public instance properties of the type that carry an attribute of the given type.
		/// </summary>
		public static List<PropertyInfo> GetPropertiesWithAttributeType(Type type, Type attributeType)
		{
			return type.GetProperties().Where(p => p.IsDefined(attributeType, true)).ToList();
		}

		/// <summary>
		/// Attributes of type T on the named member (property or field) of the type.
		/// </summary>
		public static List<T> GetTypedAttributes<T>(Type type, string memberName) where T : Attribute
		{
			List<T> attributes = new List<T>();
			foreach (MemberInfo m in type.GetMember(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
				attributes.AddRange(m.GetCustomAttributes(typeof(T), true).Cast<T>());
			return attributes;
		}
	}
}
