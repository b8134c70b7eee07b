/*
 * Contract for objects that can return their associated source command.
 */
namespace Hi.MachiningSteps {
    public interface IGetSourceCommand {
        ISourceCommand GetSourceCommand();
    }
}
