/*
 * Runs the license-service operation named by the first command-line argument, passing the later
 * arguments through. It reports results and errors only by writing them to SharedSettings
 * properties, and Main returns 0 on every path.
 */
using System;

using DravaZo.LicenseService;
using DravaZo;

namespace ProcessAsUser {

    class Program {

        static int Main(string[] args) {
            DravaZo.Functions.EnvironmentFunctions.SetInstance(
                new DravaZo.Functions.EnvironmentFunctionsWithoutUI());
            // args[0] is read outside any try block, so an empty argument list throws here rather
            // than being recorded. A missing later argument throws inside a try and is recorded
            // instead.
            if (args[0] == "CheckWorkflowHostLicense") {
                try {
                    WorkflowHostRes res = LicenseProxy.GetLicenseService().CheckWorkflowHostLicense(
                        args[1], args[2], args[3]);
                    SharedSettings.ProcessAsUserResult77 = res.Result.ToString();
                    SharedSettings.ProcessAsUserResult78 = res.URL.ToString();
                    return 0;
                } catch (Exception ex) {
                    // The exception text is stored, then control falls through the remaining
                    // command checks, which cannot match, to the final return.
                    SharedSettings.LastProcessAsUserError = ex.ToString();
                }
            }
            if (args[0] == "UpdateWorkflowHost") {
                try {
                    LicenseProxy.GetLicenseService().UpdateWorkflowHost(
                        args[1], args[2], args[3]);
                    return 0;
                } catch (Exception ex) {
                    SharedSettings.LastProcessAsUserError = ex.ToString();
                }
            }
            if (args[0] == "RemoveWorkflowFromWorkflowHost") {
                try {
                    var res = LicenseProxy.GetLicenseService().RemoveWorkflowFromWorkflowHost(
                        args[1], args[2], args[3]);
                    SharedSettings.ProcessAsUserResult82 = res.ToString();
                    return 0;
                } catch (Exception ex) {
                    SharedSettings.LastProcessAsUserError = ex.ToString();
                }
            }
            if (args[0] == "AddWorkflowToWorkflowHost") {
                try {
                    LicenseServiceClient license = LicenseProxy.GetLicenseService();
                    // args[1] goes straight to the call, while args[2] to args[4] fill the
                    // workflow's name, workflow id and instance id.
                    Workflow wf = new Workflow();
                    wf.Name = args[2];
                    wf.WorkflowId = args[3];
                    wf.InstanceId = args[4];
                    SharedSettings.ProcessAsUserResult85 = (license.AddWorkflowToWorkflowHost(
                        args[1], wf)).ToString();
                    return 0;
                } catch (Exception ex) {
                    SharedSettings.LastProcessAsUserError = ex.ToString();
                }
            }
            // Unknown commands and caught failures both end here, so callers must check
            // LastProcessAsUserError rather than the exit code.
            return 0;
        }
    }
}
