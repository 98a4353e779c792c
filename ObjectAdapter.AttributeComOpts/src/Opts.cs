/*
 * Binds command-line arguments to public fields and properties marked with ArgumentAttribute on
 * the objects passed in. SetOpts first reflects over each object and registers one Option per
 * attribute, by name in opts or by position in fileOpts. It then parses args into those records,
 * checks required options and arguments, and hands each set record to SetOption. Both tables are
 * static, so registrations persist across calls and a name or position can be registered only
 * once. The get helpers turn a record's text into a string, bool, int or DateTime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace ObjectAdapter.AttributeComOpts {

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ArgumentAttribute: Attribute {
		private string arg;
		private bool required;
		/// <summary>
		/// The named-form constructor leaves this at -1, which IsFileName reads as "not
		/// positional".
		/// </summary>
		private int fromFirstUndefined = -1;

		/// <summary>
		/// The name may end in '=' to require an argument or in '=?' to allow an optional one.
		/// </summary>
		public ArgumentAttribute(bool required, string arg) {
			this.arg = arg;
			this.required = required;
		}
		/// <summary>
		/// fromFirstUndefined is matched against the parser's positional count, which starts at 1.
		/// </summary>
		public ArgumentAttribute(bool required, int fromFirstUndefined) {
			this.fromFirstUndefined = fromFirstUndefined;
			this.required = required;
		}
		public string Argument { get { return this.arg; } }
		public bool Required { get { return this.required; } }
		public bool IsFileName { get { return !(-1==fromFirstUndefined); } }
		public int FileNameFromFirst { get { return this.fromFirstUndefined; } }
	}

	public partial class Opts {
		static Hashtable opts = new Hashtable();
		static Hashtable fileOpts = new Hashtable();

		private static void ReadArguments(object obj) {
			Type t = obj.GetType();
			// GetMembers returns only public members, so non-public fields and properties are
			// never bound.
			MemberInfo[] mems = t.GetMembers();
			
			foreach (MemberInfo mi in mems) {
				object[] argAttrs = mi.GetCustomAttributes(typeof(ArgumentAttribute), true);
				foreach (ArgumentAttribute ma in argAttrs) {
					Option o = new Option();
					if (ma.IsFileName) {
						o.option = "";
						o.arg = "";
						o.argRequired = false;
						o.argPresent = false;
						o.argOptional = false;
						o.optionRequired = ma.Required;
						o.optionSet = false;
						o.fileNameNumber = ma.FileNameFromFirst;
						o.member = mi;
						o.parentObject = obj;

						if(fileOpts.Contains(ma.FileNameFromFirst)) 
							throw new Exception("Argument option "+o.option+" is definde twice!");
						
						fileOpts.Add(ma.FileNameFromFirst, o);
					}
					else {
						// Trim strips '?' and '=' from both ends. "out=" registers "out" with
						// argRequired. "level=?" registers "level" with only argOptional set,
						// since it ends in '?'. "v" is a plain flag.
						o.option = ma.Argument.Trim(new char[]{'?' , '='});
						o.arg = "";	
						o.argRequired = ma.Argument.EndsWith("=");
						o.argPresent = false;
						o.argOptional = ma.Argument.EndsWith("=?");
						o.optionRequired = ma.Required;
						o.optionSet = false;
						o.member = mi;
						o.parentObject = obj;

						if(opts.Contains(o.option))
							throw new Exception("Argument option "+o.option+" is definde twice!");
					    
						opts.Add(o.option, o);
					}
				}
			}	
		}

		private static void ParseCommandLineArguments(string[] args) {
			for (int i = 0; i < args.Length; i++) {
				// '--' is tested before '-' so long options never reach the single-character
				// branch.
				if (args[i].StartsWith("--")) {
					int index = args[i].IndexOf("=");
					// A bare --name is rejected if the option requires an argument or was already
					// given; argPresent stays false.
					if(-1 == index) {
						if(opts.Contains(args[i].Substring(2))) {
							Option o = (Option)opts[args[i].Substring(2)];
							if(o.argRequired || o.optionSet)
								throw new ArgumentException("No option specified", args[i]);
							o.optionSet = true;
						}
						else
							throw new ArgumentException("Unknown option specified", args[i]);
					}
					else if(opts.Contains(args[i].Substring(2, index-2))) {
						Option o = (Option)opts[args[i].Substring(2, index-2)];
						// --name=value needs an option that accepts an argument, must be its first
						// use, and must have text after '='; "--out=a.txt" stores arg "a.txt".
						if((!o.argRequired && !o.argOptional) || o.optionSet || (index==args[i].Length-1))
							throw new ArgumentException("No option specified correctly", args[i]);
						o.optionSet = true;
						o.argPresent = true;
						o.arg = args[i].Substring(index+1, args[i].Length-index-1);
						System.Console.WriteLine();
					}
					else
						throw new ArgumentException("Unknown option specified", args[i]);
				}
				else if(args[i].StartsWith("/") || args[i].StartsWith("-")) {
					// Each character after the leading '/' or '-' is a one-letter option name.
					for(int j = 1; j < args[i].Length; j++) {
						if(opts.Contains(args[i][j].ToString())) {
							Option o = (Option)opts[args[i][j].ToString()];
							if(o.optionSet)
								throw new ArgumentException("No option specified correctly", args[i]);
							o.optionSet = true;
							if((o.argRequired) || (o.argOptional)) {
								// An argument-taking letter takes the rest of the token, or the
								// next token if it is last (i advances so that token is not
								// reparsed), and the loop stops. If nothing follows, argPresent
								// stays false.
								if (j == args[i].Length-1) {
									if (i < (args.Length-1)) {
										o.argPresent = true;
										o.arg = args[++i];
										break;
									}
								}
								else {
									o.argPresent = true;
									o.arg = args[i].Substring(j+1, args[i].Length-j-1);
									break;
								}
							}							
							else {
								// A flag letter records the rest of the token as arg but keeps
								// looping, so "-ab" gives a the arg "b" and then also sets b.
								o.argPresent = true;
								o.arg = args[i].Substring(j+1, args[i].Length-j-1);
							}
						}
						else
							throw new ArgumentException("Unknown option specified",args[i][j].ToString());				
					}
				}
				else {
					// The first token without '-' or '/' starts positional mode: it and every
					// later token, even ones starting with '-', fill positions 1, 2, 3 and are
					// stored in option.
					int j = 1;
					for(; i < args.Length; i++, j++) {
						if(fileOpts.Contains(j)) {
							Option o = (Option)fileOpts[j];
							o.optionSet = true;
							o.option = args[i];
						}
						else 
							throw new ArgumentException("Unknown option specified", args[i]);
					}
				}
			}
		}

		/// <summary>
		/// Fails on a required record not given, or one given without its required argument.
		/// </summary>
		private static bool OptionsOk(ICollection options) {
			foreach(Option o in options) {
				if(o.optionRequired && !o.optionSet)
					return false;
				if(o.optionSet)
					if(o.argRequired && !o.argPresent)
						return false;
			}
			return true;
		}

		private static void CheckCommandLineArguments() {
			if(OptionsOk(fileOpts.Values) && OptionsOk(opts.Values))
				return;
			else
				throw new ArgumentException("Missing option or argument","Required option/argument");
		}
		/// <summary>
		/// option holds the token for a positional record but the name for a named record given
		/// without a value.
		/// </summary>
		private static string getString(Option option) {
			if(option.argPresent)
				return option.arg;
			else
				return option.option;
		}
		/// <summary>
		/// The test is case-sensitive on the first character: "t…" or "+…" give true, while "True"
		/// or "1" give false.
		/// </summary>
		private static bool getBool(Option option) {
			if(option.argPresent){
				if(option.arg.StartsWith("t") || option.arg.StartsWith("+"))
					return true;
				else
					return false;
			}
			else {
				// A bare "--level" with an optional argument reads as true.
				if (option.argOptional)
					return true;
							  
				if(option.option.StartsWith("t") || option.option.StartsWith("+"))
					return true;
				else
					return false;
			}			
		}
		private static IFormattable getIFormattable(Option option) {
			return null;
		}
		/// <summary>
		/// Parses arg when present, else option; any parse failure is rethrown as ArgumentException
		/// wrapping the original.
		/// </summary>
		private static int getInt(Option option) {
			int result;
			if(option.argPresent) {
				try {
					result = int.Parse(option.arg); 
				} catch (Exception e) {
					throw new ArgumentException("Argument is not of int type", option.arg, e);
				}
			}
			else {
				try {
					result = int.Parse(option.option);
				} catch (Exception e) {
					throw new ArgumentException("Argument is not of int type", option.arg, e);
				}
			}
			return result;
		}
		private static DateTime getDateTime(Option option) {
			DateTime result = new DateTime(0);
			if(option.argPresent) {
				try {
					result = DateTime.Parse(option.arg);
				} catch (Exception e) {
					throw new ArgumentException("Argument is not of date or time type",option.arg, e);
				}
			}
			else {
				try {
					result = DateTime.Parse(option.option);
				} catch (Exception e) {
					throw new ArgumentException("Argument is not of date or time type",option.arg, e);
				}
			}
			return result;
		}
		/// <summary>
		/// Named records are applied before positional ones, each in Hashtable order, not
		/// command-line order.
		/// </summary>
		private static void SetCommandLineArguments() {
			foreach(Option o in opts.Values) {
				if(o.optionSet)
					SetOption(o);
			}
			foreach(Option o in fileOpts.Values) {
				if(o.optionSet)
					SetOption(o);
			}
		}

		/// <summary>
		/// All objects are read before parsing so every name and position is known. Checking
		/// precedes setting, so SetOption is never called when a requirement fails.
		/// </summary>
		public static bool SetOpts(object[] objs, string[] args) {

			foreach(object o1 in objs)
				ReadArguments(o1);

			ParseCommandLineArguments(args);
			CheckCommandLineArguments();
			SetCommandLineArguments();

			return true;
		}

		private class Option {
				internal string option;
				internal string arg;
				internal bool argPresent;
				internal bool argRequired;
				internal bool argOptional;
				internal bool optionRequired;
				internal bool optionSet;
				internal MemberInfo member;
				internal object parentObject;
				internal int fileNameNumber;

				public override string ToString() {
					string s = "";
					s+="-------------------------\n";
					s+="---- Option overview ----\n";
					s+="-------------------------\n";
					s+="option = "+option+"\n";
					s+="arg = "+arg+"\n";
					s+="argPresent = " + argPresent + "\n";
					s+="argRequired = " + argRequired + "\n";
					s+="argOptional = " + argOptional + "\n";
					s+="fileNameNumber = " + fileNameNumber + "\n";
					s+="optionRequired = " + optionRequired + "\n";
					s+="member = "+member.Name+"\n";
					s+="parentObject ="+parentObject.ToString() + "\n";
					s+="--------------------------";
					
					return s;
				}
			}
	}
}
