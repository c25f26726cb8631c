<Project xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
  <PropertyGroup>
    <AssemblyName>WebApp</AssemblyName>
    <OutputPath>bin\$(Configuration)\</OutputPath>
  </PropertyGroup>
  <ItemGroup>
    <Compile Include="Default.aspx.pas" />
    <AvailableItemName Include="Content" />
  </ItemGroup>
  <Target Name="Build">
    <Warning Text="no Oxygene compiler here" Code="W1" File="Default.aspx.pas" />
    <MakeDir Directories="$(OutputPath)" />
    <Touch Files="$(OutputPath)$(AssemblyName).dll" AlwaysCreate="true" />
  </Target>
  <Target Name="Rebuild" DependsOnTargets="Build" />
</Project>
