/*
 * Declares the UI boundary for prompting, error display and unlock requests.
 */
namespace RENDAREN.Cli {
    public interface IUserInteraction {
	    PromptAnswer Ask(UserPrompt prompt);
        void ShowError(string title, string summary, string details);

        bool DemandUnlock(string permission, string action);
    }
}
