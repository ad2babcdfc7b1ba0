/*
 * Static helpers that drop empty strings from an array, resize an array of any element type
 * through a ref parameter, collect file paths recursively into a caller's list, and split a string
 * on a multi-character separator. Each method works alone, and none of them shares state with the
 * others.
 */
using System;
using System.Collections;
using System.IO;


namespace CompactFrameworkHelperFunctions
{
    internal class CF_HelperFunctions
    {
        /// <summary>
        /// Makes two passes: the first counts entries that differ from "", and the second copies
        /// them in order into an array of exactly that size. It returns null, not an empty array,
        /// when the input is empty or holds only empty strings.
        /// </summary>
        public static string[] CF_RemoveEmptyEntries(string[] splitString)
        {
            if (splitString.Length == 0) 
            {
                return null;
            }

            int counter = 0;
            for (int i = 0; i < splitString.Length; i++) 
            { 
                if (0 != String.Compare("", splitString[i])) 
                { 
                    counter++; 
                } 
            }

            if (counter == 0) 
            { 
                return null; 
            }

            string[] retVal = new string[counter];

            counter = 0;
            for (int i = 0; i < splitString.Length; i++) 
            { 
                if (0 != String.Compare("", splitString[i])) 
                { 
                    retVal[counter] = splitString[i]; 
                    counter++; 
                } 
            }

            return retVal;
        }

        /// <summary>
        /// Copies the first min(old, new) elements into a new array of the same element type.
        /// Shrinking 5 to 3 keeps indices 0 to 2, and growing 3 to 5 leaves the two new slots at
        /// their default value. Only the caller's variable is repointed.
        /// </summary>
        public static void CF_ResizeArray (ref Array a, int newSize) 
        { 
            Array resizedArray = Array.CreateInstance(a.GetType().GetElementType(), newSize); 
            int elementsToCopy = Math.Min(a.Length, newSize); 
            if (elementsToCopy > 0) 
            { 
                Array.Copy(a, resizedArray, elementsToCopy); 
            } 
            a = resizedArray; 
        } 

        public static  void CF_DirectoryGetFiles(string aDirectory, string searchPatern, ref ArrayList fileList, bool searchSubDirectories) 
        { 
            // A missing directory adds nothing and raises nothing, which also ends recursion on
            // that branch.
            if (!System.IO.Directory.Exists(aDirectory)) 
            { 
                return; 
            } 
            //There is no spec saying that this has to be null here 
            //but just to be safe ... 
            if (null == fileList) 
            { 
                fileList = new ArrayList(); 
            } 
            string[] dirList = null; 
            if (searchPatern.Length != 0) 
            { 
                dirList = Directory.GetFiles(aDirectory, searchPatern); 
            } 
            else 
            { 
                dirList = Directory.GetFiles(aDirectory); 
            } 
            for (int i = 0; i < dirList.Length; i++) 
            { 
                fileList.Add(dirList[i]); 
            } 
            string[] directories = Directory.GetDirectories(aDirectory); 

            // Every recursive call appends to the same list passed by ref, so a directory's own
            // files come before those of its subdirectories.
            if (searchSubDirectories) 
            { 
                foreach (string newDirectory in directories) 
                { 
                    CF_DirectoryGetFiles(newDirectory, searchPatern, ref fileList, searchSubDirectories); 
                } 
            } 

        }

        public static string[] CF_SplitString(string stringToSplit, string stringToSplitOn, bool removeEmptyEntries) 
        {
            // Unlike CF_RemoveEmptyEntries, missing or empty input yields an empty array rather
            // than null.
            if ((null == stringToSplit) || (0 == stringToSplit.Length) 
                || (null == stringToSplitOn) || (0 == stringToSplitOn.Length)) 
            { 
                return new string[0]; 
            } 

            string[] retVal = null; 
            int indexFind = stringToSplit.IndexOf(stringToSplitOn); 
            if (indexFind < 0) 
            { 
                retVal = new string[1]; 
                retVal[0] = stringToSplit; 
                return retVal; 
            } 

            ArrayList splits = new ArrayList(); 
            splits.Add(stringToSplit.Substring(0, indexFind)); 
            stringToSplit = stringToSplit.Substring(indexFind + stringToSplitOn.Length); 

            // The loop stops once the remainder is empty, so a trailing separator adds no empty
            // entry but a leading one does. Splitting "a\r\n\r\nb\r\n" on "\r\n" gives "a", "",
            // "b", or "a", "b" with removeEmptyEntries.
            while (stringToSplit.Length > 0) 
            { 
                indexFind = stringToSplit.IndexOf(stringToSplitOn); 
                if (indexFind < 0) 
                { 
                    //The whole string is left! 
                    splits.Add(stringToSplit); 
                    break; 
                } 
                splits.Add(stringToSplit.Substring(0, indexFind)); 
                stringToSplit = stringToSplit.Substring(indexFind + stringToSplitOn.Length); 
            }

            int arrayLength = splits.Count; 
            // Counting survivors first lets the result array be allocated at its exact size before
            // the copy pass.
            if (removeEmptyEntries) 
            { 
                arrayLength = 0; 
                for (int i = 0; i < splits.Count; i++) 
                { 
                    if (0 != splits[i].ToString().Length) arrayLength++; 
                } 
            } 

            retVal = new string[arrayLength]; 

            int copyIndex = 0; 
            for (int i = 0; i < splits.Count; i++) 
            { 
                if (!removeEmptyEntries || 0 != splits[i].ToString().Length) 
                { 
                    retVal[copyIndex] = splits[i].ToString(); 
                    copyIndex++; 
                } 
            } 

            return retVal;
        }
    }
}
