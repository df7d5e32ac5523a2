echo pre-patch > /var/lib/YaST2/you/pre.log
