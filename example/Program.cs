/*
 * Runs each PCUtil job once against the local machine and prints its result, or the exception's
 * type and message, so one failing job does not stop the jobs after it. The PIA code from
 * checkForPIAinGAC decides whether Project_other_version is printed and whether checkAddins runs.
 * The patch and the launch run whatever that code is.
 */
using System;

namespace pculib
{
    // Calls PCUtil's jobs in the order a diagnostic tool would and prints each result.
    public class Program
    {
        private static void Show(string job, Func<object> call)
        {
            try
            {
                Console.WriteLine(job + ": " + call());
            }
            catch (Exception e)
            {
                Console.WriteLine(job + " failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        public static void Main()
        {
            PCUtil util = new PCUtil();
            Console.WriteLine("pculib " + util.Version);
            Show("checkForProj2003", () => util.checkForProj2003());
            Show("checkForProj2007", () => util.checkForProj2007());
            Show("checkForAtLeastProj2003", () => util.checkForAtLeastProj2003());

            int pia = PCUtil.PIA_PROJECT_NOT_FOUND;
            // The lambda stores the PIA code in pia as a side effect. If checkForPIAinGAC throws,
            // pia keeps PIA_PROJECT_NOT_FOUND, so checkAddins is skipped.
            Show("checkForPIAinGAC", () => pia = util.checkForPIAinGAC());
            if (pia == PCUtil.PIA_PROJECT_OTHER_VERSION)
            {
                Console.WriteLine("Project_other_version: " + util.Project_other_version);
            }
            // checkAddins must not be called before we know we have the PIA.
            if (pia != PCUtil.PIA_PROJECT_NOT_FOUND)
            {
                Show("checkAddins", () => util.checkAddins());
            }

            Show("applySPACommandLineSafePatch", () => { util.applySPACommandLineSafePatch(); return "done"; });
            Show("LaunchProject", () => util.LaunchProject() != null ? "an application came back" : "no application came back");
        }
    }
}
