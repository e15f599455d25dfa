using System;
using System.Reflection;

namespace JaltaBex {
	/// <summary>
	/// Finds a method on a class in the assembly or module, picking the first overload whose
	/// parameters fit the caller's items, and converts those items in place to the parameter types.
	/// </summary>
	public class AssemBio {

		public string ErrorDescription = "";
		public bool MethodFound = false;
		public MethodInfo MatchedMethod;
		Assembly thisAssy;
		Module LoadedModule;
		Type classType;
		MethodInfo [] MethodList;
		ParameterInfo [] Params;
		Type ItemType, ParamType;
		TypeCode ItemTypeCode, ParamTypeCode;
		int ItemPointer;

		public AssemBio (Assembly assy, Module loadedmodule) {
			thisAssy = assy;
			LoadedModule = loadedmodule;
		}

		/// <summary>
		/// An empty array or a null first item means the call has no arguments. Otherwise the item
		/// count must equal the parameter count.
		/// </summary>
		public void FindMethod (string Class, string MethodName, ref object [] Items) {

			MethodFound = false;
			if (LoadedModule == null) {
				// The lookup ignores case and returns null instead of throwing when the class is
				// absent.
				classType = thisAssy.GetType (Class, false, true);
			}
			else {
				classType = LoadedModule.GetType (Class, false, true);
			}
	
			if (classType == null) {
				ErrorDescription = "NameSpace.Class Not found in Assembly \n" + Class;
				return;
			}
			MethodList = classType.GetMethods (BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly |
					BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			foreach (MethodInfo SelectMethod in MethodList) {
				if (String.Compare (MethodName, SelectMethod.Name, true) == 0) {
					MatchedMethod = SelectMethod;
					Params = SelectMethod.GetParameters ();
					if (Items.Length > 0 && Items [0] != null) {
						if (Params.Length == Items.Length) {
						
							ItemPointer = 0;
							foreach (ParameterInfo Param in Params) {
								// This is reset for each parameter, so a break on a mismatch
								// leaves it false and the next overload with the same name is
								// tried.
								MethodFound = false;
								ParamType = Param.ParameterType;
								ParamTypeCode = Type.GetTypeCode (ParamType);
								// A null item fits any parameter: Invoke passes it as null, or as a
								// value type's default.
								ItemType = Items [ItemPointer] == null ? ParamType : Items [ItemPointer].GetType ();
								ItemTypeCode = Type.GetTypeCode (ItemType);
								if (ParamTypeCode != ItemTypeCode) {
									// By-ref parameters report TypeCode.Object. They are accepted
									// when the type name starts with the item's, e.g.
									// System.Int32& for an Int32 item.
									if (ParamTypeCode == TypeCode.Object &&
												ParamType.ToString ().EndsWith ("&")) {
										if (ParamType.ToString ().StartsWith
												(ItemType.ToString (), StringComparison.Ordinal)) {
										}
										else {
											break;
										}
									}
									else {
										break;
									}
								}
								// Type codes can agree while types differ: an enum has its
								// underlying type's code, so an Int32 item is turned into the enum
								// value. A by-ref item already has the element type, and an item of
								// the parameter's class or a subclass of it is passed as it is.
								if (! ParamType.IsAssignableFrom (ItemType) && ! ParamType.IsByRef) {
									if (ParamType.IsEnum) {
										Items [ItemPointer] = 
												Enum.ToObject (ParamType, Items [ItemPointer]);
									}
									else {
										Items [ItemPointer] = 
											System.Convert.ChangeType (Items [ItemPointer], ParamType);
									}
								}
								MethodFound = true;
								ItemPointer ++;
							}
						}
					}
					else {
						MethodFound = (Params.Length == 0);
					}
					if (MethodFound) {
						break;
					}
				}
			}
			if (! MethodFound) {
				ErrorDescription = "Method Not Found\n";
				ErrorDescription += "Class: " + Class + "\nMethod: " + MethodName + "\n";
				// The message lists each item's type code, e.g. "P1: Int32", to compare against
				// the method's signature.
				if (Items.Length == 0 || Items [0] == null) {
					ErrorDescription += "No Parameters\n";
				}
				else {
					ItemPointer = 0;
					while (ItemPointer < Items.Length) {
						// A null item shows as Empty.
						ItemType = Items [ItemPointer] == null ? null : Items [ItemPointer].GetType ();
						ItemTypeCode = Type.GetTypeCode (ItemType);
						ErrorDescription += "P" + (ItemPointer + 1).ToString () + ": " +
									ItemTypeCode.ToString () + "\n";
						ItemPointer ++;
					}
				}
			}
		}
	}
}
