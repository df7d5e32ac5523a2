<%@ WebService Class="Novell.Talsario.Taldeto.Remote.Server, Novell.Talsario.Taldeto.Remote" %>
