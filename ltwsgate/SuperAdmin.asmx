<%@ WebService Language="C#" Class="ltwsgate.SuperAdmin" %>
