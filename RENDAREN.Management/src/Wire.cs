// IssuerCustomer.cs and ManagementIssuer.cs name this namespace; nothing in it is used.
namespace RENDAREN.Wire;
