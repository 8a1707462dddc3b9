/*
 * Turns a command-line style string into PowerShell CommandParameter objects. The string is split
 * on spaces outside double quotes and then walked with one index, which GetParamName and
 * GetParamValue advance by ref. A "-name" token is taken as a name, and the following tokens are
 * its values, split on commas outside quotes. A value list continues across tokens when a token
 * ends with a comma or the next one starts with one. For example, "-Name a,b -Force" yields Name
 * with values a and b, then Force as a switch set to true.
 */
using EvveVex.Executive.Management;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace EvveVex.Executive.Base
{
    public class PowershellUtilities
    {
        /// <summary>
        /// An empty name becomes null, which gives a positional parameter. No values gives a
        /// switch-style parameter set to true, one value gives a scalar, and several give an array.
        /// </summary>
        private static CommandParameter CreateParameter(string paramName, string[] paramValue)
        {
            paramName = (paramName == string.Empty ? null : paramName);

            if (paramValue == null || paramValue.Length == 0)
            {
                return new CommandParameter(paramName, true);
            }

            return paramValue.Length == 1 ? new CommandParameter(paramName, paramValue[0]) : new CommandParameter(paramName, paramValue);
        }

        /// <summary>
        /// Returns null without moving the index when the token does not start with '-', so the
        /// caller then reads that token as a value of a nameless parameter.
        /// </summary>
        private static string GetParamName(string[] inputParams, ref int index)
        {
            // remove quotes from parameter
            string inputParam = inputParams[index].TrimMatchingQuotes('"');
            // parameter name
            if (string.IsNullOrEmpty(inputParam) || inputParam[0] != '-')
            {
                return null;
            }
            ++index;
            return inputParam.Substring(1);
        }

        private static string[] GetParamValue(string[] inputParams, ref int index)
        {
            // Tokens are never empty, because SplitCommandLine drops empty pieces, so indexing [0]
            // is in range. A token starting with '-' is the next name, so no values are read.
            if (inputParams.Length <= index || inputParams[index][0] == '-')
            {
                return null;
            }

            // parameter value
            List<string> paramValues = new List<string>();
            while (index < inputParams.Length)
            {
                var paramValue = inputParams[index];
                var values = SplitCommandLine(paramValue, ',').ToArray();

                foreach (var value in values)
                {
                    if (string.IsNullOrEmpty(value)) continue;

                    string val = value.TrimMatchingQuotes('"');
                    paramValues.Add(val);
                }

                ++index;
                // multiple values for parameter
                if (!paramValue.EndsWith(",") && inputParams.Length > index && !inputParams[index].StartsWith(","))
                {
                    break;
                }
            }
            return paramValues.ToArray();
        }

        /// <summary>
        /// The predicate keeps quote state across calls and toggles it on each double quote, so it
        /// relies on the characters being tested in order. Delimiters inside quotes do not split,
        /// and empty pieces are removed.
        /// </summary>
        private static IEnumerable<string> SplitCommandLine(string commandLine, char delimiter)
        {
            bool inQuotes = false;

            return commandLine.Split(c =>
            {
                if (c == '\"')
                    inQuotes = !inQuotes;

                return !inQuotes && c == delimiter;
            })
                              .Where(arg => !string.IsNullOrEmpty(arg));
        }

        public static CommandParameter[] GetParameterArrayFromString(string inputParams)
        {
            List<CommandParameter> commandParameters = new List<CommandParameter>();

            string[] inputParamsArray = SplitCommandLine(inputParams, ' ').ToArray();

            // The loop has no increment of its own, so each pass must move index forward. A token
            // that is not a name is consumed as a value, which guarantees that progress.
            for (int index = 0; index < inputParamsArray.Length; )
            {
                // command parameter names
                string paramName = GetParamName(inputParamsArray, ref index);
                // command parameter values
                string[] paramValue = GetParamValue(inputParamsArray, ref index);

                // Create command parameter object
                CommandParameter commandParameter = CreateParameter(paramName, paramValue);
                if (commandParameter != null)
                {
                    commandParameters.Add(commandParameter);
                }
            }

            return commandParameters.ToArray();
        }
    }
}
