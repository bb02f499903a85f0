var arrLeague = [3005,'中国男子篮球职业联赛季后赛','中國男子籃球職業聯賽季後賽','CBA Playoffs','CBA','#C8102E','/files/sclass/3005.png','CBA','24-25','',2];
