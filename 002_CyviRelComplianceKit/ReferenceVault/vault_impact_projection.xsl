<!DOCTYPE xsl:stylesheet>
<!-- The structure upgrade preview (VaultUpgrade.GetPreviewOfMetadataStructureElements): from the import preview, one line per
     item to create or update with its type, name, alias and action, and the module configurations that need it; then the
     module configurations that need any of them. " (*" marks a configuration that requires the item. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:callback="urn:callbackObj" exclude-result-prefixes="callback">
	<xsl:template match="/preview">
		<div>
			<xsl:for-each select="item[@action = 'create' or @action = 'update']">
				<div>
					<xsl:value-of select="concat(@type, ' ', @name, ' (', @alias, '): ', @action, ', ', callback:GetSelectorModuleConf(string(@selector)))"/>
				</div>
			</xsl:for-each>
			<xsl:for-each select="callback:GetModuleConfNamesFromSelectors(item[@action = 'create' or @action = 'update']/@selector)/module-confs/module-conf">
				<div>
					<xsl:value-of select="."/>
				</div>
			</xsl:for-each>
		</div>
	</xsl:template>
</xsl:stylesheet>
