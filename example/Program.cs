/*
 * Runs the version 2 advisor API once from the command line. The optional first argument sets the
 * product id, the second is the search text and the third the feature GUIDs, and both of those
 * default to empty. WrapApi2 is called only after the product id is set. Each call's result is
 * then printed in turn, and the using block disposes the wrapper before the program returns 0.
 */
using System;
using System.Globalization;

using Bentley.Connect.Advisor.Api2;
using Bentley.Connect.Advisor.OopWrapper;

namespace CAApiExample
{
    /// <summary>
    /// A host program in short: CAApiExample [productId [searchString [ftGuids]]].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Parsing with the invariant culture reads the id the same way under any locale; a
                // non-numeric argument throws here.
                CAApiFactory.ProductId = Int32.Parse(args[0], CultureInfo.InvariantCulture);
            }
            string searchString = args.Length > 1 ? args[1] : string.Empty;
            string ftGuids = args.Length > 2 ? args[2] : string.Empty;

            CAApiOopWrapper wrapper;
            try
            {
                wrapper = CAApiOopWrapper.WrapApi2();
            }
            catch (ApplicationException e)
            {
                // Running with no arguments ends here, since ProductId stays -1 and WrapApi2
                // throws for that value.
                Console.WriteLine("WrapApi2 refused: " + e.Message);
                return 1;
            }

            using (wrapper)
            {
                ICAApi2 api = wrapper;
                Console.WriteLine("Show: " + api.Show(searchString));
                Console.WriteLine("IsAdvisorDialogOpen: " + api.IsAdvisorDialogOpen());
                Console.WriteLine("DisplayLiveRecommendations: " + api.DisplayLiveRecommendations(ftGuids, string.Empty));
                Console.WriteLine("GetValidGuidsList: " + api.GetValidGuidsList());
                Console.WriteLine("GetInvalidGuidsList: " + api.GetInvalidGuidsList());
                Console.WriteLine("CloseAdvisorDialog: " + api.CloseAdvisorDialog());
            }
            return 0;
        }
    }
}
