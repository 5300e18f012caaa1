-- settings seed: the shared property sets (one XML document per class) and the rows that they name.
-- psql variables (stubs/pg.sh passes them): state, the folder that the start scripts create; hostkey, the
-- SFTP server's host key fingerprint that stubs/sftp.sh read off it (empty before that: no download).

INSERT INTO system_property_set (prop_set_name, prop_set_value) VALUES
('CydeRex.Settings.Shared', '<CydeRex.Settings.Shared><StoreNumber>1</StoreNumber><DefaultItem>0000000000001</DefaultItem>'
	|| '<ItemMaintenance_AutoReviewNewItems>false</ItemMaintenance_AutoReviewNewItems><PosDescriptionMaxLength>18</PosDescriptionMaxLength></CydeRex.Settings.Shared>'),
('CydeRex.Settings.ChainHq', '<CydeRex.Settings.ChainHq><HqImport_Path>' || :'state' || '/hqimport</HqImport_Path></CydeRex.Settings.ChainHq>'),
('CydeRex.Settings.TellaNex', '<CydeRex.Settings.TellaNex><SwatLoWhseSupplierId>LOWHSE</SwatLoWhseSupplierId>'
	|| '<SwatLocalPath>' || :'state' || '/swat</SwatLocalPath><SwatFtpHost>127.0.0.1</SwatFtpHost><SwatFtpUser>swat</SwatFtpUser>'
	|| '<SwatFtpPassword>swat-sftp</SwatFtpPassword><SwatFtpPath>' || :'state' || '/sftp/outbound</SwatFtpPath>'
	|| '<SwatFtpHostKeyFingerprint>' || :'hostkey' || '</SwatFtpHostKeyFingerprint>'
	|| '<SwatFpriceBatchPrefix>RETAIL</SwatFpriceBatchPrefix><SwatFpriceBatchType>1</SwatFpriceBatchType><SwatFpriceAutoRelease>true</SwatFpriceAutoRelease>'
	|| '<SwatFSpriceBatchType>2</SwatFSpriceBatchType><SwatFSpriceAutoRelease>false</SwatFSpriceAutoRelease></CydeRex.Settings.TellaNex>');

INSERT INTO supplier VALUES ('LOWHSE', 'SWAT warehouse', true, true);
INSERT INTO productbatchtype VALUES (1, 'Price', 'Regular'), (2, 'Price', 'Temporary');
INSERT INTO unitofmeasure VALUES ('EA', 'EACH');
INSERT INTO department VALUES (1, 'GROCERY', false, true, false, false, false, false, true, false);

-- the default item that new items are cloned from
INSERT INTO product VALUES ('0000000000001', 'DEFAULT ITEM', 1, 'EA', 1, '1', '0', true);
INSERT INTO productstore VALUES ('0000000000001', 1, false, true, false, false, false, false, true, false);
INSERT INTO productprice VALUES ('0000000000001', 'N', 1, 0, 1, 'A');
INSERT INTO register4680 VALUES ('0000000000001', 1, 'DEFAULT ITEM');
INSERT INTO productsign VALUES ('0000000000001', 'DEFAULT ITEM');
