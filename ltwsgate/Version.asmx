<%@ WebService Language="C#" Class="ltwsgate.Version" %>
