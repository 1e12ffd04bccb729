using System;
using Newtonsoft.Json;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Utils
{
    public static class Parser
    {
        /// <summary>
        /// Gets the app's own name from its package name, e.g. "droid" from "guru.telematics.droid"
        /// </summary>
        public static string GetRawAppNameFromPackage(string packageName)
        {
            // With no dot, LastIndexOf returns -1, so the whole name is returned; a null name
            // throws.
            return packageName.Substring(packageName.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// Gets the app from its package name; DrataNix when the package names none of the apps
        /// </summary>
        public static MobileAppNames GetAppNameFromPackage(string packageName)
        {
            // Matching ignores case, so a lower-case segment still matches its member.
            // Enum.TryParse also accepts numeric text, so a segment such as "2" parses as well.
            return Enum.TryParse(GetRawAppNameFromPackage(packageName), true, out MobileAppNames appName)
                ? appName
                : MobileAppNames.DrataNix;
        }

        /// <summary>
        /// Reads a scanned barcode's JSON text into the model of its barcode type
        /// </summary>
        public static object ProcessBarcodeResult(string barcode, BarcodeTypes barcodeType)
        {
            // Only checklist barcodes are read; every other type returns null. Malformed JSON
            // throws from the deserializer.
            switch (barcodeType)
            {
                case BarcodeTypes.Checklist:
                    return JsonConvert.DeserializeObject<ChecklistBarcode>(barcode);
                default:
                    return null;
            }
        }
    }
}
