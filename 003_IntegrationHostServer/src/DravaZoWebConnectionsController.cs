/*
 * The web editor's connections (its sending and receiving tool). Only the controller type is in
 * the tree: HostManagementRoutePolicy names it, and names its receiver action ReceiveHttp on
 * WorkflowHost/DravaZoWebConnections/receivers/{receiverId}/http as receiver traffic. That action
 * and the connections it delivers to are not in the tree, so no route is served here.
 */
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class DravaZoWebConnectionsController : ControllerBase
{
}
