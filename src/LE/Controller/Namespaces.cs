// Namespaces that the commands' files import; no type of the program lives in them.
namespace LE.Controller.SwitchController { }
namespace LE.Controller.Commands { }
namespace LE.Controller.Commands.SelectionCommands { }
namespace LE.Controller.Command { }
namespace LE2.Model.Macro { }
