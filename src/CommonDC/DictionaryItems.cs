/*
 * Checks that every field named in an InputArrayMetadata payload is in a fixed list of allowed
 * metadata keys. DictionaryItem builds and sorts that list on each call and binary-searches it
 * once per field. ValidationItemResult carries the verdict and the first field that failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DSLCommon.ErrorHandling;
using DSLCommon.Parameters;
using AllaZa.Validator.Implement;
using DSLCommon;


namespace AllaZa.CommonDC
{
    public class DictionaryItem
    {
        public DictionaryItem()
        {
        }

        /// <summary>
        /// An empty data list passes with Item "". Any exception, such as a null payload, gives
        /// isValid false with Item still "", so an empty Item alone does not mean success.
        /// </summary>
        public ValidationItemResult IsMetadataItem(InputArrayMetadata paramtoupdate)
        {
            ValidationItemResult Rs = new ValidationItemResult();
            Rs.Item = "";
            Rs.isValid = true;
            try
            {
                var lstMetadata = MetadataDictionaryItems();
                // BinarySearch needs a sorted list. Sort and BinarySearch both use the default
                // string comparer, so matching is case-sensitive: "NoPaymentStatusApp" would not
                // match "NoPaymentStatusapp".
                lstMetadata.Sort();
                foreach (MetadataParameter md in paramtoupdate.data)
                {
                    int index = lstMetadata.BinarySearch(md.Field);
                    if (index < 0)
                    {
                        Rs.Item = md.Field;
                        Rs.isValid = false;
                        return Rs;
                    }
                }
                return Rs;
            }
            catch (Exception)
            {
                Rs.isValid = false;
                return Rs;
            }
        }

        private List<string> MetadataDictionaryItems()
        {
            return new List<string>() { "MetadataEstatusApp", "UserResponsibleApp", "ReferenceApp", "NotesApp", "ProcessApp", "NoPaymentStatusapp", "StartPeriodDate", "EndPeriodDate", "Period", "Year", "TotalPayRoll", "SalaryType", "ClaveDescripcion", "Validez", "CancelDate", "CancelStatus" };
        }
    }
    public class ValidationItemResult
    {
        public bool isValid;
        public string Item;
    }
}
